using Microsoft.Win32;

namespace BelneLin
{
    public sealed class InstallResult
    {
        public string Name, PreviousNew, PreviousReply;
    }
}
