// Namespace aliases the files use throughout, named once for the whole program.
global using Request = zentenix.http.Request;
global using ExtensionMethods = zentenix.system.ExtensionMethods;
global using LAPSDB = zentenix.lapsui.db.LAPSDB;
global using Icons = zentenix.http.Components.Icons;
