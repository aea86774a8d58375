using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RalraLio.core;
using RalraLio.Stubs.Server;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

// The add-in keeps one ThisAddIn, one server address and one settings store per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalraLio.Tests
{
    static class TestHost
    {
        public const string Email = "analyst@example.com", Domain = "demo", Password = "Ralra#2026";

        /// <summary>The add-in as Excel holds it before Startup: a new workbook, the machine id recorded.</summary>
        public static ThisAddIn NewAddIn()
        {
            ThisAddIn addIn = new ThisAddIn();
            addIn.Application = new Excel.Application();
            Storage.PersistMachineId();
            return addIn;
        }

        /// <summary>Runs the add-in's async continuations on this thread, as the window's message loop does.</summary>
        public static void UseFormsContext()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public static void WaitFor(Func<bool> done)
        {
            DateTime until = DateTime.Now.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>Runs the action under the named culture, as on a PC set up for it.</summary>
        public static void InCulture(string name, Action action)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
            try
            {
                action();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        public static T Wait<T>(Task<T> task)
        {
            WaitFor(() => task.IsCompleted);
            return task.Result;
        }
    }

    /// <summary>The server stand-in with fresh data from data.json, and the add-in pointed at it.</summary>
    sealed class Portal : IDisposable
    {
        public readonly PortalServer server;

        public Portal()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new PortalServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"), port);
            server.Start();
            ApiConfig.AssignRootURL(server.RootURL);
        }

        /// <summary>A new add-in whose user is signed in; returns the token.</summary>
        public string SignIn()
        {
            ThisAddIn addIn = TestHost.NewAddIn();
            Assert.True(TestHost.Wait(addIn.currentUser.SignIn(new UserInfo(TestHost.Email, TestHost.Domain, TestHost.Password))), addIn.currentUser.ErrorDesc);
            return addIn.currentUser.GetToken();
        }

        public void Dispose()
        {
            server.Stop();
        }
    }
}
