namespace Bririto.Addin.UI
{
    // The button the user chose in the entitlement dialog; Cancel also stands for closing it.
    internal enum EntitlementDialogChoice
    {
        Buy,
        UpdatePayment,
        SignInAgain,
        ContactSupport,
        Continue,
        Cancel
    }
}
