namespace Utility
{
    /// <summary>
    /// The window an ImagePreviewer works for. It is asked for the password of a protected PDF.
    /// </summary>
    public interface PreviewParent
    {
        /// <summary>
        /// Returns the password the user typed, or null when the user gave up. savePass is set
        /// when the user wants the password kept with the song.
        /// </summary>
        string AskForPassword(string file, string password, ref bool savePass);
    }
}
