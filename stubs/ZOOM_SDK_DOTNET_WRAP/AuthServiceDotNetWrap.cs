// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): SDK authentication.
using System;

namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Authenticates the application; every key is accepted here.
    /// </summary>
    public class AuthServiceDotNetWrap
    {
        private Action<AuthResult> onAuthenticationReturn;
        private Action<LOGINSTATUS, IAccountInfo, LOGINFAILREASON> onLoginRet;
        private Action onLogout;

        public void Add_CB_onAuthenticationReturn(Action<AuthResult> cb)
        {
            onAuthenticationReturn += cb;
        }

        public void Add_CB_onLoginRet(Action<LOGINSTATUS, IAccountInfo, LOGINFAILREASON> cb)
        {
            onLoginRet += cb;
        }

        public void Add_CB_onLogout(Action cb)
        {
            onLogout += cb;
        }

        /// <summary>
        /// Accepts the request and reports a successful authentication through the callback.
        /// </summary>
        public SDKError SDKAuth(AuthParam authParam)
        {
            var callback = onAuthenticationReturn;
            CZoomSDKeDotNetWrap.Raise(() => callback?.Invoke(AuthResult.AUTHRET_SUCCESS));
            return SDKError.SDKERR_SUCCESS;
        }
    }
}
