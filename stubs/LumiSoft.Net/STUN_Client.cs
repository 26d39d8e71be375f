// Stand-in for the LumiSoft.Net library (no package registry serves it). The settings window
// imports this namespace but calls nothing in it; the stand-in works on this machine's addresses
// only, so it does no STUN and this class is empty.
namespace LumiSoft.Net.STUN.Client
{
    public class STUN_Client
    {
    }
}
