// Namespaces that files name in their usings but that hold no types of their own.
namespace zentenix.http.Response { }
namespace zentenix.http.Components.DataTables { }
