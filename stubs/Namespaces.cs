// Stand-in for SDK and driver namespaces that the plug-in imports and takes nothing from.
namespace Torritix.Common.DiagWrapper.Helper { internal class Placeholder { } }
namespace Torritix.Devices.Serial { internal class Placeholder { } }
namespace Torritix.TechHub.Common.Utilities.Constants { internal class Placeholder { } }
namespace Torritix.TechHub.Common.Utilities.Loggers { internal class Placeholder { } }
namespace Torritix.TechHub.Common.Utilities.Loggers.LogService { internal class Placeholder { } }
namespace Torritix.TechHub.Common.Utilities.Extensions { internal class Placeholder { } }
namespace Torritix.TechHub.Common.Utilities.Serializers { internal class Placeholder { } }
namespace Torritix.TechHub.Common.Exceptions { internal class Placeholder { } }
namespace DCF.Common { internal class Placeholder { } }
namespace DCF.Core { internal class Placeholder { } }
namespace Utilities { internal class Placeholder { } }
