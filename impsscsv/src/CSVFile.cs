/*
 * Reads a comma-separated text file into rows of string cells, skipping blank lines and lines
 * whose first non-space character is '#'. Load parses each kept line with one regex and tracks the
 * widest row. It then checks the first row for known column titles and samples the first data row
 * for the kind of computer identifier. Header detection must run first, because identifier
 * detection picks its sample row from IncludesHeader. On failure Load returns false, stores the
 * exception in LastError and leaves Rows as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace impsscsv
{
    class CSVRow
    {
        public string[] Cells { get; set; }
    }
    class CSVFile
    {
        public CSVRow[] Rows { get; private set; }
        /// <summary>
        /// Stays -1 unless the first row holds a recognised user column title; when several cells
        /// match, the last one wins.
        /// </summary>
        public int UserColumn { get; private set; } = -1;
        public int ComputerColumn { get; private set; } = -1;
        /// <summary>
        /// Reset to 0 at the start of each Load.
        /// </summary>
        public int MaximumColumnCount { get; private set; }
        public Exception LastError { get; private set; }
        public bool IncludesHeader { get; private set; }
        public SelfServiceUser.ComputerIdentifierType IdentifierType { get; private set; }

        public bool Load(string filename, IProgress<int> progress)
        {
            MaximumColumnCount = 0;
            List<CSVRow> rows = new List<CSVRow>();
            int bytesReadSoFar = 0;
            FileStream fs;
            try
            {
                // ReadWrite sharing lets the file be read while another process still has it open
                // for writing.
                fs = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            }
            catch (Exception ex)
            {
                LastError = ex;
                return false;
            }
            using (fs)
            {
                using (TextReader tr = new System.IO.StreamReader(fs))
                {
                    try
                    {
                        // Each match is one field starting at the line start or after a comma. A
                        // field opening with a double quote may contain commas up to the next
                        // quote, while an unquoted field stops at a comma. Group 2 holds the text
                        // without its quotes.
                        Regex CSVParser = new Regex(@"(?:^|,)(?=[^""]|("")?)""?((?(1)[^""]*|[^,""]*))""?(?=,|$)");

                        string line;
                        // Read lines from the file until the end of the file is reached.
                        while ((line = tr.ReadLine()) != null)
                        {
                            if (!string.IsNullOrWhiteSpace(line) && !line.Trim().StartsWith("#", StringComparison.OrdinalIgnoreCase))
                            {
                                string[] cells = (from Match m in CSVParser.Matches(line) select m.Groups[2].Value).ToArray();
                                rows.Add(new CSVRow { Cells = cells });
                                if (progress != null)
                                {
                                    // A running total of the UTF-16 size of kept lines, not a file
                                    // offset: a 4-character line adds 8.
                                    bytesReadSoFar += System.Text.Encoding.Unicode.GetByteCount(line);
                                    progress.Report(bytesReadSoFar);
                                }
                                if (cells.Length > MaximumColumnCount) MaximumColumnCount = cells.Length;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LastError = ex;
                        return false;
                    }
                    finally
                    {
                        tr.Close();
                        fs.Close();
                    }
                }
            }
            Rows = rows.ToArray();
            // DetectComputerIdentifier reads IncludesHeader, so this order matters.
            IncludesHeader = DetectHeader();
            IdentifierType = DetectComputerIdentifier();
            return true;
        }

        private bool DetectHeader()
        {
            bool retVal = false;
            if (Rows.Length == 0) return false;
            // Cells are lowercased but not trimmed and are compared whole, so 'User Name' matches
            // and ' User Name:' does not.
            var userColumnIndicators = new List<string> { "username", "user-name", "user name", "user", "user id", "user-id", "userid", "name", "login", "nom d'utilisateur", "identifiant", "benutzername", "nutzer", "benutzerkennung", "anmeldename", "nutzerzugang", "kennung", "usuario", "nombre de usuario", "nome de utilizador", "nome de usuário", "nome utente", "nazwa użytkownika", "gebruikersnaam", "inlognaam", "uživatelské jméno" };
            var computerColumnIndicators = new List<string> { "computer", "hostname", "pc", "ordinateur", "ordenador", "computadora", "computador", "komputer", "počítač", "guid", "distinguishedname", "distinguished name" };
            for (int i = 0; i < Rows[0].Cells.Length; i++)
            {
                if (userColumnIndicators.Contains(Rows[0].Cells[i].ToLowerInvariant()))
                {
                    retVal = true;
                    UserColumn = i;
                } else if (computerColumnIndicators.Contains(Rows[0].Cells[i].ToLowerInvariant()))
                {
                    retVal = true;
                    ComputerColumn = i;
                }
            }

            return retVal;
        }
        private SelfServiceUser.ComputerIdentifierType DetectComputerIdentifier()
        {
            if (Rows.Length == 0) return SelfServiceUser.ComputerIdentifierType.Hostname;
            string[] line = Rows[0].Cells;
            // With a header the second row is the first data row; a header-only file falls back to
            // the header itself.
            if (IncludesHeader && Rows.Length > 1) line = Rows[1].Cells;

            foreach (string s in line)
            {
                // The first cell that looks like a distinguished name or a GUID decides; for
                // example 'CN=PC01,DC=corp' gives DistinguishedName, and no such cell gives
                // Hostname.
                if (s.ToLowerInvariant().Contains(",dc=")) return SelfServiceUser.ComputerIdentifierType.DistinguishedName;
                if (Regex.IsMatch(s, "^([a-zA-Z0-9]{8})-([a-zA-Z0-9]{4})-([a-zA-Z0-9]{4})-([a-zA-Z0-9]{4})-([a-zA-Z0-9]{12})$")) return SelfServiceUser.ComputerIdentifierType.GUID;
            }
            return SelfServiceUser.ComputerIdentifierType.Hostname;
        }
    }
}
