// Namespace aliases the files use throughout, named once for the whole program.
global using Request = zentenix.http.Request;
global using ExtensionMethods = zentenix.system.ExtensionMethods;
global using LAPSDB = zentenix.lapsui.db.LAPSDB;
global using Icons = zentenix.http.Components.Icons;

// The service's tests drive the workers and tasks, which are internal.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("zentenix.lapsui.service.Tests")]
