/*
 * Selected Erlang OTP version plus loading, saving and removing persisted settings.
 */
using System;

namespace Erlang_OTP_Configuration
{
   internal interface ISettings
   {
      Version ErlangOTPVersion { get; }

      void LoadFromDisk();
      void RemoveFromDisk();
      void SaveToDisk();
   }
}
