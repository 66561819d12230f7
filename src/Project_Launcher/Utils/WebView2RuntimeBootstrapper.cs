/*
 * Checks a file's Authenticode signature with WinVerifyTrust, using native memory that it
 * allocates and frees itself. The path and the file-info structure are copied to the native heap,
 * and the trust data points at that structure. A verify call is then paired with a close call on
 * the same data.
 */
namespace Project_Launcher.Utils
{
   using System;
   using System.Runtime.InteropServices;

   internal static partial class WebView2RuntimeBootstrapper
   {
      private const uint WTD_UI_NONE = 2;
      private const uint WTD_REVOKE_NONE = 0;
      private const uint WTD_CHOICE_FILE = 1;
      private const uint WTD_STATEACTION_VERIFY = 1;
      private const uint WTD_STATEACTION_CLOSE = 2;

      /// <summary>
      /// Checks the Authenticode signature of the file with no UI. Returns the WinVerifyTrust
      /// result: 0 means the signature is present and trusted.
      /// </summary>
      private static int VerifyEmbeddedSignature(string path)
      {
         IntPtr filePath = Marshal.StringToHGlobalUni(path);
         WinTrustFileInfo fileInfo = new()
         {
            StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            FilePath = filePath
         };
         // The trust data refers to the file info only by pointer, so the structure is copied into
         // native memory before the trust data is built.
         IntPtr fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
         try
         {
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            WinTrustData trustData = new()
            {
               StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
               UiChoice = WTD_UI_NONE,
               RevocationChecks = WTD_REVOKE_NONE,
               UnionChoice = WTD_CHOICE_FILE,
               FileInfo = fileInfoPointer,
               StateAction = WTD_STATEACTION_VERIFY
            };
            Guid action = WinTrustActionGenericVerifyV2;
            int result = WinVerifyTrust(IntPtr.Zero, ref action, ref trustData);

            // The verify call keeps state data that only a close call releases.
            trustData.StateAction = WTD_STATEACTION_CLOSE;
            // The close call's return value is discarded, so the caller gets only the verify
            // result.
            WinVerifyTrust(IntPtr.Zero, ref action, ref trustData);
            return result;
         }
         finally
         {
            Marshal.FreeHGlobal(fileInfoPointer);
            Marshal.FreeHGlobal(filePath);
         }
      }
   }
}
