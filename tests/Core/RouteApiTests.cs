/*
 * Serves a route table from a local HttpListener and maps the route server address to it through
 * WebAddressMap. LoadRouteUrl is then run with the route API switched on. A RUNNING route for this
 * version yields its host and server URL. The maintenance state instead raises ServerInMaintenance
 * and leaves no host.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Drasario.Core.Network;
using Drasario.GCU3.Network;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Core
{
    /// <summary>
    /// With the route API on, the network manager asks the route server (answered on this machine through the web
    /// stand-in's address map) for the host that serves this client version, and takes it unless that host is down.
    /// </summary>
    [Collection("Engine")]
    public class RouteApiTests
    {
        /// <summary>
        /// Only game.example lists version 1.0.0, the version ResolveRoute sets, and only that
        /// route's state varies.
        /// </summary>
        private static string Routes(string state) =>
            "{\"routes\":{\"old.example\":{\"versions\":[\"0.9.0\"],\"state\":\"RUNNING\"}," +
            "\"game.example\":{\"versions\":[\"1.0.0\"],\"state\":\"" + state + "\"}}}";

        private static GCU3NetworkManager ResolveRoute(string state, out List<int> errors)
        {
            Engine.Reset();
            Application.version = "1.0.0";
            var listener = new HttpListener();
            int port = 0;
            // Up to 20 random ports from 20000 to 59999 are tried, and a port whose listener fails
            // to start is skipped.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                port = new System.Random().Next(20000, 60000);
                listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                try { listener.Start(); break; } catch (HttpListenerException) { }
            }
            // Answers exactly one request and then returns.
            Task serving = Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                byte[] body = Encoding.UTF8.GetBytes(Routes(state));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });

            var manager = new GameObject("Network").AddComponent<GCU3NetworkManager>();
            // The route settings are private fields of the INetworkManager base, set here by
            // reflection.
            typeof(INetworkManager).GetField("_useRouteApi", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(manager, true);
            typeof(INetworkManager).GetField("_serverRouteUrl", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(manager, "https://routes.example/routes");
            // Requests to routes.example are sent to the local port instead.
            WebAddressMap.Set("https://routes.example", $"http://127.0.0.1:{port}");
            var raised = new List<int>();
            manager.FunctionalErrorRaised += raised.Add;

            Task loading = manager.LoadRouteUrl();
            // The answer comes in real time, on another thread: frames wait for it.
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return loading.IsCompleted; }, 5000));
            Assert.Null(loading.Exception);
            // Waits for the reply to be sent before stopping the listener.
            serving.Wait(5000);
            listener.Stop();
            errors = raised;
            return manager;
        }

        [Fact]
        public void RunningRouteForThisVersionGivesTheServerHost()
        {
            GCU3NetworkManager manager = ResolveRoute("RUNNING", out List<int> errors);

            Assert.Empty(errors);
            Assert.Equal("game.example", manager.RoutedHost);
            // The server URL is built from the routed host plus the /GCU3 path over https.
            Assert.Equal("https://game.example/GCU3", manager.ServerUrl);
        }

        [Fact]
        public void RouteInMaintenanceIsRefused()
        {
            GCU3NetworkManager manager = ResolveRoute("maintenance", out List<int> errors);

            // Exactly one error is raised, and the route is not taken.
            Assert.Equal(new[] { (int)FunctionalErrorCode.ServerInMaintenance }, errors);
            Assert.Null(manager.RoutedHost);
        }
    }
}
