/*
 * Declares an empty internal class with only a parameterless constructor.
 */
namespace Bririto.Addin.Services
{
    internal class Class1
    {
        public Class1()
        {
        }
    }
}
