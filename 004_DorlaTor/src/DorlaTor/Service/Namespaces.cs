// Namespaces the service's files import whose types are not part of this version; declared
// empty so those imports resolve.
namespace DorlaTor.Service.Diagnostics { }
namespace DorlaTor.Service.SingleInstance { }
namespace DorlaTor.Pilevpn { }
namespace Dorlator.Core.V2RayLib { }
