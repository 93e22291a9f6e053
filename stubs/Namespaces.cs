// Namespaces of the device framework that the firmware names and takes nothing from.
namespace Microsoft.SPOT.IO
{
}

namespace GHI.Hardware
{
}
