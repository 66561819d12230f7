namespace Project_Launcher.Models
{
   public enum AuthStatusLevel
   {
      Info,
      Success,
      Error
   }

   /// <summary>
   /// The reply of "me".
   /// </summary>
   public class AuthUserProfile
   {
      public string Login { get; set; }
      public string Email { get; set; }
      public bool EmailConfirmed { get; set; }
      public bool EarlyAccess { get; set; }
   }

   /// <summary>
   /// The reply of "login"; ExpiresAt is in Unix seconds.
   /// </summary>
   public class AuthTokenResponse
   {
      public string AccessToken { get; set; }
      public long ExpiresAt { get; set; }
   }

   /// <summary>
   /// The reply of "register" and "resend-code". DebugCode is filled only by a test backend.
   /// </summary>
   public class AuthCodeResponse
   {
      public string Email { get; set; }
      public string DebugCode { get; set; }
      public int ResendCooldownSeconds { get; set; }
   }
}
