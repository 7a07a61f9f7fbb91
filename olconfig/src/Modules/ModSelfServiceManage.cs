/*
 * Handles the "selfservice" command, which links computers to an existing user for self-service
 * access, unlinks them one by one or all at once, or bulk-imports links from a CSV file.
 * ProcessModule sets the verbose flag and creates the UserManagement instance that the private
 * process methods use, so those methods must only run after it. It picks one action, turns the
 * method's boolean result into console text and an exit code, and maps any escaping exception to
 * failure. CSV rows are read through CsvHelper attributes on a nested row class and converted to
 * UserManagement import records.
 */
using CsvHelper.Configuration.Attributes;
using zentenix.lapsui.service.Utilities;
using zentenix.log;
using zentenix.system;
using zentenix.system.Data;
using zentenix.system.Windows;
using System;
using System.IO;

namespace olconfig.Modules
{
    class ModSelfServiceManage : IConfigModule
    {
        /// <summary>
        /// Both fields are set by ProcessModule on each call and read by the process methods, and
        /// userMan stays null until then.
        /// </summary>
        private bool verbose = false;
        private UserManagement userMan = null;

        public void AddCmdLineParams(CmdLine cmd)
        {
            cmd.AddSwitch("selfservice");
            cmd.AddSwitch("/add");
            cmd.AddSwitch("/reqauth", "/requireauth");
            cmd.AddSwitch("/reqjust", "/requirejust");
            cmd.AddSwitch("/managedby");
            cmd.AddSwitch("/managedbyauth");
            cmd.AddSwitch("/managedbyjust");
            cmd.AddSwitch("/remove");
            // /computer is an array option, so it can be given several times and Values holds
            // every occurrence. /user and /importcsv each take a single value.
            cmd.AddArray("/computer");
            cmd.AddSwitch("/clear");
            cmd.AddParam("/user");
            cmd.AddParam("/importcsv");
        }

        private void UserHelp()
        {
            Console.WriteLine("selfservice /add /user [<domain>\\]<username> /computer <computer DN>    - Add a Self Service computer to an existing");
            Console.WriteLine("                                                                          user");
            Console.WriteLine("selfservice /remove /user [<domain>\\]<username> /computer <computer DN> - Remove a Self Service computer from a user");
            Console.WriteLine("selfservice /clear /user [<domain>\\]<username>                          - Remove all Self Service computers from a user");
            Console.WriteLine("selfservice /importcsv <C:\\path\\to\\list.csv>                            - Imports a list of Self Service computers from a");
            Console.WriteLine("                                                                          CSV file");
            Console.WriteLine(" ");
            Console.WriteLine(" ");
            Console.WriteLine("/add parameters:");
            Console.WriteLine("  /user [<domain>\\]<username> - The (optional) domain and username of the Self-Service user. The user must already");
            Console.WriteLine("                                exist in OVERLAPS.");
            Console.WriteLine("  /computer <computer DN>     - The distinguished name of an AD computer.");
            Console.WriteLine("                              - Must be enclosed in quotes if there are any spaces.");
            Console.WriteLine("                              - Can be specified more than once to add multiple computers.");
            Console.WriteLine(" /reqauth                     - The user needs to submit an Authorisation Request to access the passwords (not");
            Console.WriteLine("                                compatible with reqjust).");
            Console.WriteLine(" /reqjust                     - The user needs to supply a Justification before accessing the passwords (not compatible");
            Console.WriteLine("                                with reqauth).");
            Console.WriteLine(" ");
            Console.WriteLine(" ");
            Console.WriteLine("/remove parameters:");
            Console.WriteLine("  /user [<domain>\\]<username> - The (optional) domain and username of the Self-Service user. The user must already");
            Console.WriteLine("                                exist in OVERLAPS.");
            Console.WriteLine("  /computer <computer DN>     - The distinguished name of an AD computer.");
            Console.WriteLine("                              - Must be enclosed in quotes if there are any spaces.");
            Console.WriteLine("                              - Can be specified more than once to remove multiple computers.");
            Console.WriteLine(" ");
            Console.WriteLine(" ");
            Console.WriteLine("/clear parameters:");
            Console.WriteLine("  /user [<domain>\\]<username> - The (optional) domain and username of the Self-Service user. The user must already");
            Console.WriteLine("                                exist in OVERLAPS.");
            Console.WriteLine(" ");
            Console.WriteLine(" ");
            Console.WriteLine("/importcsv requirements:");
            Console.WriteLine("  The CSV file should be formatted as UTF-8 and one row for each user/computer entry with the following columns:");
            Console.WriteLine("    \"UserDistinguishedName\",\"ComputerDistinguishedName\",\"ComputerGuid\",RequiresAuthorisation,RequiresJustification");
            Console.WriteLine(" ");
            Console.WriteLine("  For example:");
            Console.WriteLine("    \"CN=User1,OU=Users,DC=contoso,DC=com\",\"CN=ComputerA,OU=Computers,DC=contoso,DC=com\",\"00000000-0000-0000-0000-000000000000\",0,1");
            Console.WriteLine("    \"CN=User1,OU=Users,DC=contoso,DC=com\",\"CN=ComputerB,OU=Computers,DC=contoso,DC=com\",\"00000000-0000-0000-0000-000000000000\",1,0");
            Console.WriteLine("    \"CN=User1,OU=Users,DC=contoso,DC=com\",\"CN=ComputerC,OU=Computers,DC=contoso,DC=com\",\"00000000-0000-0000-0000-000000000000\",0,1");
            Console.WriteLine(" ");
            Console.WriteLine("  The import process assumes that the user already exists in OVERLAPS and will fail if they are not. To add a new user");
            Console.WriteLine("  first, refer to:");
            Console.WriteLine("    olconfig.exe user /help");
        }

        /// <summary>
        /// Returns false before any change when the user or the computer list is empty. Otherwise
        /// it tries every computer and returns false if any link call returns false or throws.
        /// </summary>
        private bool processAddSelfService(CmdLine cmd)
        {
            if (verbose)
            {
                Console.WriteLine("Adding Self-Service user.");
            }

            string username = cmd["/user"].Value;
            var computers = cmd["/computer"].Values;

            if(string.IsNullOrWhiteSpace(username))
            {
                Console.WriteLine("The username is a required property.");
                return false;
            }

            if(computers == null || computers.Count == 0)
            {
                Console.WriteLine("No computers specified.");
                return false;
            }

            bool requiresAuthorisation = cmd["/reqauth"].IsSet;
            bool requiresJustification = cmd["/reqjust"].IsSet;

            // When both /reqauth and /reqjust are given, authorisation wins. The pair (true, true)
            // becomes (true, false) before any link call, so each computer gets at most one of the
            // two requirements.
            if(requiresAuthorisation && requiresJustification)
            {
                requiresJustification = false;
            }

            bool success = true;
            // Each computer is handled on its own, so one failure or exception does not stop the
            // rest. An exception prints its message, counts as a failure, and the loop moves to the
            // next computer.
            foreach(string computer in computers)
            {
                try
                {
                    if (!userMan.AddSelfServiceComputer(username, computer, requiresAuthorisation, requiresJustification))
                    {
                        success = false;
                        if (verbose)
                        {
                            Console.WriteLine("Failed to link user {0} to computer {1}.", username, computer);
                        }
                    }
                }
                catch (Exception ex)
                {
                    success = false;
                    Console.WriteLine("Exception linking user {0} to computer {1}: {2}", username, computer, ex.Message);
                }
            }

            return success;
        }

        /// <summary>
        /// Uses the same checks and per-computer loop as adding. It returns false before any change
        /// when the user is blank or no computer was given, and otherwise tries every computer and
        /// returns false if any unlink call returns false or throws.
        /// </summary>
        private bool processRemoveSelfService(CmdLine cmd)
        {
            if (verbose)
            {
                Console.WriteLine("Removing Self-Service computer.");
            }

            string username = cmd["/user"].Value;
            var computers = cmd["/computer"].Values;

            if (string.IsNullOrWhiteSpace(username))
            {
                Console.WriteLine("The username is a required property.");
                return false;
            }

            if (computers == null || computers.Count == 0)
            {
                Console.WriteLine("No computers specified.");
                return false;
            }

            bool success = true;
            foreach (string computer in computers)
            {
                try
                {
                    if (!userMan.RemoveSelfServiceComputer(username, computer))
                    {
                        // A false result is described only in verbose mode, while an exception
                        // message is always printed.
                        success = false;
                        if (verbose)
                        {
                            Console.WriteLine("Failed to unlink user {0} from computer {1}.", username, computer);
                        }
                    }
                }
                catch (Exception ex)
                {
                    success = false;
                    Console.WriteLine("Exception unlinking user {0} from computer {1}: {2}", username, computer, ex.Message);
                }
            }

            return success;
        }

        /// <summary>
        /// Needs only /user, and any /computer values are ignored, so this one call covers every
        /// linked computer of the user.
        /// </summary>
        private bool processClearSelfService(CmdLine cmd)
        {
            if (verbose)
            {
                Console.WriteLine("Removing all Self-Service computers.");
            }

            string username = cmd["/user"].Value;

            if (string.IsNullOrWhiteSpace(username))
            {
                Console.WriteLine("The username is a required property.");
                return false;
            }

            try
            {
                // Passes null as the computer, and the messages here treat this call as unlinking
                // every Self-Service computer of the user. A false result or an exception both
                // print a message and return false.
                if (!userMan.RemoveSelfServiceComputer(username, null))
                {
                    Console.WriteLine("Failed to unlink all Self-Service computers from user {0}.", username);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception unlinking all Self-Service computers from user {0}: {1}", username, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns false when the filename is blank, when no file exists at that path, or when no
        /// row survives filtering, and otherwise returns the result of the bulk add. Parse
        /// exceptions are not caught here and reach the handlers in ProcessModule.
        /// </summary>
        private bool processImportSelfServiceCsv(CmdLine cmd)
        {
            if(verbose)
            {
                Console.WriteLine("Importing CSV Self-Service list");
            }

            string filename = cmd["/importcsv"].Value;
            
            if(string.IsNullOrWhiteSpace(filename))
            {
                Console.WriteLine("The filename cannot be empty.");
                return false;
            }

            if(!File.Exists(filename))
            {
                Console.WriteLine("Invalid filename \"{0}\".", filename);
                return false;
            }

            var parsed = CsvFile.ParseCsvFile<CsvFileDefinition>(filename);

            var selfServiceImport = new System.Collections.Generic.List<UserManagement.SelfServiceComputerImportData>();

            foreach(var parse in parsed)
            {
                // A row with a blank user DN, computer DN or computer GUID is skipped without a
                // message, and only complete rows are converted.
                if (!string.IsNullOrWhiteSpace(parse.UserDistinguishedName) &&
                    !string.IsNullOrWhiteSpace(parse.ComputerDistinguishedName) &&
                    !string.IsNullOrWhiteSpace(parse.ComputerGUID))
                {
                    if (verbose)
                    {
                        Console.WriteLine("{0},{1},{2}", parse.UserDistinguishedName, 
                            parse.ComputerDistinguishedName, 
                            parse.ComputerGUID,
                            parse.RequiresAuthorisation,
                            parse.RequiresJustification);
                    }

                    // Missing flag columns parse to null and become false, so a row with only the
                    // three text columns imports with neither requirement. Unlike the /add path, a
                    // row with both flags set to 1 keeps both true here.
                    selfServiceImport.Add(new UserManagement.SelfServiceComputerImportData()
                    {
                        UserDistinguishedName = parse.UserDistinguishedName,
                        ComputerDistinguishedName = parse.ComputerDistinguishedName,
                        ComputerGuid = parse.ComputerGUID,
                        RequiresAuthorisation = (parse.RequiresAuthorisation != null) ? parse.RequiresAuthorisation.Value : false,
                        RequiresJustification = (parse.RequiresJustification != null) ? parse.RequiresJustification.Value : false
                    });
                }
            }
            
            // An empty list counts as failure, so a file whose rows are all incomplete ends with
            // "Failed." and exit code 42. The reason is printed only in verbose mode.
            if(selfServiceImport.Count == 0)
            {
                if(verbose)
                {
                    Console.WriteLine("No valid Self Service items to import.");
                }
                return false;
            }

            if(verbose)
            {
                Console.WriteLine("Importing {0} Self Service entries.", selfServiceImport.Count);
            }

            // All converted rows are handed over in one call, and its boolean result alone decides
            // success.
            return userMan.AddSelfServiceComputers(selfServiceImport, 50);
        }

        /// <summary>
        /// Returns 0 when "selfservice" is not set or help is shown. Otherwise it runs the first
        /// set action in the order /add, /remove, /clear, /importcsv and maps the result: no action
        /// gives 40, true prints "Success." and gives 0, and false or an exception prints "Failed."
        /// and gives 42.
        /// </summary>
        public int ProcessModule(CmdLine cmd)
        {
            if (cmd["selfservice"].IsSet)
            {
                if (cmd["/help"].IsSet || cmd["/?"].IsSet)
                {
                    UserHelp();
                }
                else
                {
                    verbose = cmd["/verbose"].IsSet;

                    // A new UserManagement is created on each call before any action, so the
                    // process methods never see an instance from an earlier call.
                    userMan = new UserManagement();

                    // success stays null only when no action switch matched, which tells the
                    // invalid-operation case apart from a failed one.
                    bool? success = null;

                    try
                    {
                        if (cmd["/add"].IsSet)
                        {
                            success = processAddSelfService(cmd);
                        }
                        else if (cmd["/remove"].IsSet)
                        {
                            success = processRemoveSelfService(cmd);
                        }
                        else if (cmd["/clear"].IsSet)
                        {
                            success = processClearSelfService(cmd);
                        }
                        else if (cmd["/importcsv"].IsSet)
                        {
                            success = processImportSelfServiceCsv(cmd);
                        }
                    }
                    catch (System.Collections.Generic.KeyNotFoundException ex)
                    {
                        // A KeyNotFoundException is only printed, while any other exception is
                        // also written to the log with Log.WriteException. Both count as failure.
                        Console.WriteLine(ex.Message);
                        success = false;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception in self service management module.", ex);
                        Console.WriteLine("An error occurred: " + ex.Message);
                        success = false;
                    }

                    if (success == null)
                    {
                        Console.WriteLine("Invalid operation.");
                        return 40;
                    }

                    if (success.Value == true)
                    {
                        Console.WriteLine("Success.");
                        return 0;
                    }

                    Console.WriteLine("Failed.");
                    return 42;
                }
            }

            return 0;
        }

        /// <summary>
        /// Maps CSV columns by position: 0 is the user DN, 1 the computer DN, 2 the computer GUID,
        /// and 3 and 4 the two flags, where "1" reads as true and "0" as false. Optional lets a row
        /// end after the third column, and the flags are then null.
        /// </summary>
        [Delimiter(",")]
        private class CsvFileDefinition
        {
            [Index(0)]
            public string UserDistinguishedName { get; set; }

            [Index(1)]
            public string ComputerDistinguishedName { get; set; }

            [Index(2)]
            public string ComputerGUID { get; set; }

            [Index(3)]
            [Optional]
            [BooleanTrueValues("1")]
            [BooleanFalseValues("0")]
            public bool? RequiresAuthorisation { get; set; }

            [Index(4)]
            [Optional]
            [BooleanTrueValues("1")]
            [BooleanFalseValues("0")]
            public bool? RequiresJustification { get; set; }
        }
    }
}
