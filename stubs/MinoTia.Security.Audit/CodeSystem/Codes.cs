// Stand-in for the MinoTia.Security.Audit library: the code system constants the project names.
namespace MinoTia.Security.Audit.CodeSystem
{
    public static class SrvID
    {
        public const string WSEV = "WSEV";
    }

    public static class WSEV
    {
        public const string WSEVActivity_C = "WSEV-ACTIVITY";
        public const string WSEVActivity_CS = "WSEV";
        public const string WSEVActivity_CD = "WS-Eventing activity";
        public const string FireSubscription_C = "WSEV-FIRE";
        public const string FireSubscription_CS = "WSEV";
        public const string FireSubscription_CD = "Fire subscription";
        public const string Exception = "Exception";
    }

    public static class Common
    {
        public const string ApplicationServerProcess_C = "4";
        public const string ApplicationServerProcess_CS = "RFC-3881";
        public const string ApplicationServerProcess_CD = "Application Server Process";
    }
}
