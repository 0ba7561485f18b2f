/*
 * Builds output file names for presentation export by mapping the output format to an extension,
 * checking and re-extending names the user enters, and deriving default and temporary base names
 * from the presentation name.
 */
using System;
using System.IO;

namespace Bririto.Addin.Model;

public static class PresentationFileRules
{
    /// <summary>
    /// Any format other than Ppt or Pdf maps to .pptx.
    /// </summary>
    public static string Extension(PresentationOutputFormat format) => format switch
    {
        PresentationOutputFormat.Ppt => ".ppt",
        PresentationOutputFormat.Pdf => ".pdf",
        _ => ".pptx",
    };

    /// <summary>
    /// Replaces any entered extension with the selected output extension after
    /// a conservative check for empty and invalid file names.
    /// </summary>
    public static string WithExtension(string filename, PresentationOutputFormat format)
    {
        if (string.IsNullOrWhiteSpace(filename))
            throw new InvalidOperationException("Please enter a file name.");
        string trimmed = filename.Trim();
        foreach (char invalid in Path.GetInvalidFileNameChars())
            if (trimmed.IndexOf(invalid) >= 0)
                throw new InvalidOperationException("The file name contains an invalid character.");
        // Only the last extension is swapped, so "Q3.v2.pptx" with Pdf gives "Q3.v2.pdf".
        return Path.GetFileNameWithoutExtension(trimmed) + Extension(format);
    }

    /// <summary>
    /// "Deck.pptx" gives "Deck_Selected Slides", and a blank name gives "Presentation_Selected
    /// Slides".
    /// </summary>
    public static string SuggestedSelectedSlidesName(string? presentationName) =>
        (string.IsNullOrWhiteSpace(presentationName)
            ? "Presentation"
            : Path.GetFileNameWithoutExtension(presentationName)) + "_Selected Slides";

    /// <summary>
    /// A file-name fragment used inside PowerPoint's temporary export folder.
    /// </summary>
    public static string SafeTemporaryBaseName(string? value)
    {
        string result = Path.GetFileNameWithoutExtension(
            string.IsNullOrWhiteSpace(value) ? "Presentation" : value);
        // Invalid characters are replaced with underscores rather than rejected, and a result left
        // blank falls back to "Presentation".
        foreach (char invalid in Path.GetInvalidFileNameChars())
            result = result.Replace(invalid, '_');
        return string.IsNullOrWhiteSpace(result) ? "Presentation" : result;
    }
}
