/*
 * Handles the "user" command of a command-line configuration tool, covering help, listing, adding,
 * removing, admin changes, disabling two-factor and bulk import from text or CSV. ProcessModule
 * checks for help or /list first and otherwise hands off to ProcessUserAction. That method sets
 * the shared verbose flag and a fresh UserManagement instance, then runs the first matching action
 * switch in a fixed priority order. Each action method validates its input, calls UserManagement
 * and returns a bool, which ProcessUserAction reports as "Success.", "Failed." or "Invalid
 * operation." and ProcessModule turns into exit code 20 on failure. The action methods depend on
 * those two fields being set by ProcessUserAction before they run.
 */
using CsvHelper;
using CsvHelper.Configuration.Attributes;
using zentenix.lapsui.service.Utilities;
using zentenix.log;
using zentenix.system.Data;
using zentenix.system.Windows;
using System;
using System.Collections.Generic;
using System.IO;

namespace olconfig.Modules
{
    internal class ModUserManage : IConfigModule
    {
        /// <summary>
        /// "user" and the two import options are registered as parameters because they carry a
        /// value, a username or command or a file path, while the others are plain switches.
        /// </summary>
        public void AddCmdLineParams(CmdLine cmd)
        {
            cmd.AddParam("user");
            cmd.AddSwitch("/add");
            cmd.AddSwitch("/remove");
            cmd.AddSwitch("/disabletwofactor");
            cmd.AddSwitch("/admin");
            cmd.AddSwitch("/noadmin");
            cmd.AddParam("/import");
            cmd.AddParam("/importcsv");
        }

        private void UserHelp()
        {
            Console.WriteLine("user /list                                      - List all OVERLAPS users and groups");
            Console.WriteLine("user [<domain>\\]<username> /add                 - Add a user from Active Directory");
            Console.WriteLine("user [<domain>\\]<username> /add /admin          - Add an Administrator user from Active Directory");
            Console.WriteLine("user [<domain>\\]<username> /remove              - Remove a user");
            Console.WriteLine("user [<domain>\\]<username> /admin               - Make a user an Administrator");
            Console.WriteLine("user [<domain>\\]<username> /noadmin             - Remove a user's Administrator rights");
            Console.WriteLine("user [<domain>\\]<username> /disabletwofactor    - Disable two factor authentication on a user account");
            Console.WriteLine("user /import <C:\\path\\to\\list.txt>           - Import a list of users or groups from a text file");
            Console.WriteLine("user /importcsv <C:\\path\\to\\list.csv>        - Import a list of users or groups from a csv file (see documentation)");
        }

        /// <summary>
        /// Returns 0 when "user" is absent or after help or listing, and 20 only when
        /// ProcessUserAction reports failure. Help is recognised either as its own switch or as the
        /// value of "user", so "user /?" and "user /help" both print it.
        /// </summary>
        public int ProcessModule(CmdLine cmd)
        {
            if (cmd["user"].IsSet)
            {
                if (cmd["/help"].IsSet || cmd["user"].Value == "/help" || cmd["/?"].IsSet || cmd["user"].Value == "/?")
                {
                    UserHelp();
                }
                else if (cmd["user"].Value == "/list")
                {
                    ProcessListUsers();
                }
                else if (!ProcessUserAction(cmd))
                {
                    return 20;
                }
            }

            return 0;
        }

        /// <summary>
        /// Rejects an empty name and any value starting with "/", since such a value is an option
        /// rather than an account name; otherwise AddUser's result becomes this method's result.
        /// </summary>
        private bool processAddUser(CmdLine cmd)
        {
            if (verbose)
            {
                Console.WriteLine("Adding user.");
            }
            if (string.IsNullOrWhiteSpace(cmd["user"].Value))
            {
                Console.WriteLine("The username cannot be empty.");
                return false;
            }
            if (cmd["user"].Value.StartsWith("/", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"Invalid username \"{cmd["user"].Value}\".");
                return false;
            }

            // Here /admin only marks the new account as an Administrator, because
            // ProcessUserAction tests /add before /admin and never reaches processChangeAdmin when
            // both are given.
            return userMan.AddUser(cmd["user"].Value, cmd["/admin"].IsSet, true);
        }

        /// <summary>
        /// Applies the same username checks as processAddUser before delegating removal to
        /// UserManagement.
        /// </summary>
        private bool processRemoveUser(CmdLine cmd)
        {
            if (verbose)
            {
                Console.WriteLine("Removing user.");
            }
            if (string.IsNullOrWhiteSpace(cmd["user"].Value))
            {
                Console.WriteLine("The username cannot be empty.");
                return false;
            }
            if (cmd["user"].Value.StartsWith("/", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"Invalid username \"{cmd["user"].Value}\".");
                return false;
            }

            return userMan.RemoveUser(cmd["user"].Value);
        }

        /// <summary>
        /// Applies the same username checks before asking UserManagement to disable two-factor
        /// authentication for the account.
        /// </summary>
        private bool processDisableTwoFactor(CmdLine cmd)
        {
            if (verbose)
            {
                Console.WriteLine("Disabling Two Factor Authentication.");
            }
            if (string.IsNullOrWhiteSpace(cmd["user"].Value))
            {
                Console.WriteLine("The username cannot be empty.");
                return false;
            }
            if (cmd["user"].Value.StartsWith("/", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"Invalid username \"{cmd["user"].Value}\".");
                return false;
            }

            return userMan.DisableTwoFactor(cmd["user"].Value);
        }

        /// <summary>
        /// isAdmin chooses the direction: true grants Administrator rights (/admin), false removes
        /// them (/noadmin). Username validation matches the other single-user actions.
        /// </summary>
        private bool processChangeAdmin(CmdLine cmd, bool isAdmin)
        {
            if (verbose)
            {
                if (isAdmin)
                    Console.WriteLine("Making user an admin.");
                else
                    Console.WriteLine("Removing user admin rights.");
            }
            if (string.IsNullOrWhiteSpace(cmd["user"].Value))
            {
                Console.WriteLine("The username cannot be empty.");
                return false;
            }
            if (cmd["user"].Value.StartsWith("/", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"Invalid username \"{cmd["user"].Value}\".");
                return false;
            }

            return userMan.ChangeAdministrator(cmd["user"].Value, isAdmin);
        }

        /// <summary>
        /// Adds one account per non-blank line and applies /admin to every entry. A file with no
        /// lines returns false before any add is attempted.
        /// </summary>
        private bool processImportTxt(CmdLine cmd)
        {
            if (verbose)
            {
                Console.WriteLine($"Importing user list");
            }
            string fileName = cmd["/import"].Value;
            if (string.IsNullOrWhiteSpace(fileName))
            {
                Console.WriteLine("The filename cannot be empty.");
                return false;
            }
            if (!File.Exists(fileName))
            {
                Console.WriteLine($"Invalid filename \"{fileName}\".");
                return false;
            }
            string[] list = File.ReadAllLines(fileName);
            if (list == null || list.Length == 0)
            {
                Console.WriteLine("No users found in the specified file.");
                return false;
            }

            bool returnValue = true;
            foreach (string user in list)
            {
                // Trimming first means a space can never be the first character, so the cut below
                // keeps the name and drops whatever follows it: "DOMAIN\jdoe   sales team" becomes
                // "DOMAIN\jdoe".
                string usr = user.Trim();
                if (!string.IsNullOrWhiteSpace(usr))
                {
                    if (usr.IndexOf(' ') > 0)
                    {
                        usr = usr.Substring(0, usr.IndexOf(' '));
                    }
                    if (verbose)
                    {
                        Console.WriteLine(usr);
                    }
                    // A failed add is reported and recorded but does not stop the loop, so the
                    // remaining names are still processed and the method returns false if any
                    // single add failed.
                    if (!userMan.AddUser(usr, cmd["/admin"].IsSet, true))
                    {
                        returnValue = false;
                        Console.WriteLine($"Failed to add user: {usr}");
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Maps each comma-separated row by column position: distinguished name, GUID, and an
        /// optional third column where "1" means group and "0" means not a group. A row without
        /// that column leaves IsGroup null.
        /// </summary>
        [Delimiter(",")]
        private class CsvFileDefinition
        {
            [Index(0)]
            public string DistinguishedName { get; set; }

            [Index(1)]
            public string GUID { get; set; }

            [Index(2)]
            [Optional]
            [BooleanTrueValues("1")]
            [BooleanFalseValues("0")]
            public bool? IsGroup { get; set; }
        }

        /// <summary>
        /// Unlike the text import, this collects every valid row first and submits them together in
        /// one AddUserFullDetails call, so a failure is reported for the batch as a whole rather
        /// than per name.
        /// </summary>
        private bool processImportCsv(CmdLine cmd)
        {
            if (verbose)
            {
                Console.WriteLine($"Importing CSV user list");
            }
            string fileName = cmd["/importcsv"].Value;
            if (string.IsNullOrWhiteSpace(fileName))
            {
                Console.WriteLine("The filename cannot be empty.");
                return false;
            }
            if (!File.Exists(fileName))
            {
                Console.WriteLine($"Invalid filename \"{fileName}\".");
                return false;
            }

            var csvFile = CsvFile.ParseCsvFile<CsvFileDefinition>(fileName);
            var users = new List<UserManagement.UserDetails>();
            bool returnValue = true;
            foreach (var line in csvFile)
            {
                // Rows lacking either a distinguished name or a GUID are skipped without failing
                // the import; they are only mentioned in verbose mode.
                if (string.IsNullOrWhiteSpace(line.DistinguishedName) || string.IsNullOrWhiteSpace(line.GUID))
                {
                    if (verbose)
                    {
                        Console.WriteLine("Null item encountered.");
                    }
                }
                else
                {
                    if (verbose)
                    {
                        Console.WriteLine($"{line.DistinguishedName},{line.GUID},{line.IsGroup}");
                    }
                    // A missing IsGroup value defaults to false, so a two-column row such as "CN=J
                    // Doe,OU=Staff,...,{guid}" is imported as a user.
                    users.Add(new UserManagement.UserDetails { DistinguishedName = line.DistinguishedName, Guid = line.GUID, IsGroup = line.IsGroup ?? false });
                }
            }

            // Exceptions from the batch add are caught here and turned into a false result, so
            // they do not reach the generic handler in ProcessUserAction.
            try
            {
                if (!userMan.AddUserFullDetails(users, 50))
                {
                    returnValue = false;
                    Console.WriteLine($"Failed to add one or more users.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception adding user: {ex.Message}");
                returnValue = false;
            }

            return returnValue;
        }

        /// <summary>
        /// success stays null when no action switch is present, which is reported as an invalid
        /// operation. The switches are tested in a fixed order and only the first match runs, e.g.
        /// "/remove /admin" only removes the user.
        /// </summary>
        private bool ProcessUserAction(CmdLine cmd)
        {
            bool? success = null;
            // These shared fields must be set before dispatch because every process* method reads
            // verbose and calls userMan.
            verbose = cmd["/verbose"].IsSet;
            userMan = new UserManagement();

            try
            {
                if (cmd["/add"].IsSet)
                {
                    success = processAddUser(cmd);
                }
                else if (cmd["/remove"].IsSet)
                {
                    success = processRemoveUser(cmd);
                }
                else if (cmd["/disabletwofactor"].IsSet)
                {
                    success = processDisableTwoFactor(cmd);
                }
                else if (cmd["/admin"].IsSet)
                {
                    success = processChangeAdmin(cmd, true);
                }
                else if (cmd["/noadmin"].IsSet)
                {
                    success = processChangeAdmin(cmd, false);
                }
                else if (cmd["/import"].IsSet)
                {
                    success = processImportTxt(cmd);
                }
                else if (cmd["/importcsv"].IsSet)
                {
                    success = processImportCsv(cmd);
                }
            }
            catch (KeyNotFoundException ex01)
            {
                Console.WriteLine(ex01.Message);
                success = false;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in user management module.", ex);
                Console.WriteLine("An error occurred.");
                success = false;
            }

            if (success == null)
            {
                Console.WriteLine("Invalid operation.");
                return false;
            }

            // The cast is safe here because the null case has already returned above.
            if ((bool)success)
            {
                Console.WriteLine("Success.");
                return true;
            }
            else
            {
                Console.WriteLine("Failed.");
                return false;
            }
        }

        /// <summary>
        /// Uses its own local UserManagement rather than the field, so listing works without
        /// ProcessUserAction having run. A null or empty result prints a single message instead of
        /// an empty listing.
        /// </summary>
        private void ProcessListUsers()
        {
            UserManagement userMan = new UserManagement();

            IReadOnlyList<string> users = userMan.GetUsers();
            if (users == null || users.Count == 0)
            {
                Console.WriteLine("There are no users in the database.");
                return;
            }

            foreach (string user in users)
            {
                Console.WriteLine($"{user}");
            }
        }

        /// <summary>
        /// Set from /verbose on each ProcessUserAction call; it controls the extra progress output
        /// printed by the action methods.
        /// </summary>
        private bool verbose = false;

        /// <summary>
        /// Created afresh in ProcessUserAction and shared by all action methods; it stays null
        /// until that method runs.
        /// </summary>
        private UserManagement userMan;
    }
}
