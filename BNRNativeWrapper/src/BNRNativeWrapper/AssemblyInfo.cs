using System.Runtime.CompilerServices;

// The wrapper's test projects check the layouts of its internal structs.
[assembly: InternalsVisibleTo("BNRNativeWrapper.UnitTest")]
[assembly: InternalsVisibleTo("BNRNativeWrapper.Tests")]
