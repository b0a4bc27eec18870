// Namespaces that the DWS files import but that hold no type of their own: an empty namespace
// is seen only inside the assembly that declares it, so they are declared here.
namespace Fennerex.SairPro
{
}

namespace Fennerex.Components.LanviLinManager.TransactionsManager
{
}
