namespace Galvitia.VC.Zoom.Data
{
   /// <summary>
   /// A bare token pair; unlike CacheProvider, it carries no receive time.
   /// </summary>
   public class UserToken
   {
      public string AccessToken { get; set; }
      public string RefreshToken { get; set; }
   }
}
