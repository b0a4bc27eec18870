using System.Runtime.CompilerServices;

// The wrapper's first test project checks the sizes of its internal structs.
[assembly: InternalsVisibleTo("BNRNativeWrapper.UnitTest")]
