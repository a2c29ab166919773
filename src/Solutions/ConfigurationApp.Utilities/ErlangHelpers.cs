/*
 * Holds fixed version data shared by the configuration code: an Erlang/OTP-to-ERTS table covering
 * releases 21.0 through 22.3, and the minimum server version the tests expect to be passed to the
 * password management client's Connect.
 */
using System;
using System.Collections.Generic;

namespace ConfigurationApp.Utilities
{
   /// <summary>
   /// Keys are two-part versions, so new Version(21, 0, 0) is a different key from 21.0, and a
   /// release that isn't listed has no entry.
   /// </summary>
   public static class ErlangHelpers
   {
      // Erlang/OTP release to the ERTS version that names its folder (erl<ERTS>) and uninstall entry.
      public static readonly IReadOnlyDictionary<Version, Version> ErlangToErtsLookup = new Dictionary<Version, Version>
      {
         { new Version(21, 0), new Version(10, 0) },
         { new Version(21, 1), new Version(10, 1) },
         { new Version(21, 2), new Version(10, 2) },
         { new Version(21, 3), new Version(10, 3) },
         { new Version(22, 0), new Version(10, 4) },
         { new Version(22, 1), new Version(10, 5) },
         { new Version(22, 2), new Version(10, 6) },
         { new Version(22, 3), new Version(10, 7) }
      };
   }

   public static class PasswordManagementHelpers
   {
      public static readonly Version MinimumServerVersion = new Version(1, 0);
   }
}
