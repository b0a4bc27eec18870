using System.Runtime.CompilerServices;

// The coin driver's tests drive CLSdriver and CLSManager, which are internal to the device library.
[assembly: InternalsVisibleTo("CLS.Tests")]
