// Stand-in for the client of the password management engine, a Windows service of Brimerel's that can't be had here.
// It checks that it was connected before it is used, keeps the ERLANG_HOME that it is given, and prints it.
using System;
using PasswordManagement.Interfaces;

namespace PasswordManagement.Interfaces
{
   public interface IPasswordManagementClient
   {
      void Connect(string host, Version minimumServerVersion);
      void SetErlangHome(string erlangHome);
   }
}

namespace PasswordManagement.Client
{
   public class PasswordManagementClient : IPasswordManagementClient, IDisposable
   {
      private string _host;
      private string _erlangHome;

      public void Connect(string host, Version minimumServerVersion)
      {
         _host = host;
      }

      public void SetErlangHome(string erlangHome)
      {
         if (_host == null)
         {
            throw new InvalidOperationException("Connect to the password management engine first.");
         }
         _erlangHome = erlangHome;
         Console.WriteLine("Password management engine on {0}: ERLANG_HOME = {1}", _host, _erlangHome);
      }

      public void Dispose()
      {
         _host = null;
      }
   }
}
