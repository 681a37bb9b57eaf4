namespace ArchiveTools
{
    /// <summary>
    /// Font families shared by the dialogs.
    /// </summary>
    public static class Fonts
    {
        public static string FamilyPrimary
        {
            get { return StringTable.GetString(131); }
        }
    }
}
