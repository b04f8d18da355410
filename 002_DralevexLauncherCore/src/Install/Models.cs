using System.Security.Cryptography;
using Dralevex.Launcher.Core.Install;
using Dralevex.Launcher.Core.Net;
using Dralevex.Launcher.Core.Releases;

namespace Dralevex.Launcher.Core.Install;
