using Tobii.XR.Common;

namespace Tobii.Ocumen.IO
{
} /// namespace Tobii.Ocumen.IO
