namespace impsscsv
{
    /// <summary>
    /// One user and computer pair read from the file; DataImporter fills in what the directory
    /// says about each.
    /// </summary>
    class SelfServiceUser
    {
        public enum ComputerIdentifierType
        {
            Hostname,
            GUID,
            DistinguishedName
        }

        public string Username { get; set; }
        public string Domain { get; set; }
        public string Computer { get; set; }

        public bool FoundInActiveDirectory { get; set; }
        public string UserGUID { get; set; }
        public string UserDistinguishedName { get; set; }
        public bool UserIsGroup { get; set; }

        public string ComputerGUID { get; set; }
        public string ComputerHostname { get; set; }
        public string ComputerContainerDN { get; set; }
    }
}
