/*
 * Measures network round-trip time to hosts using Unity's Ping. For each host, it resolves the
 * name through DNS and pings the first resolved address a set number of times. It then averages
 * the successful attempts, in milliseconds. Hosts that fail to resolve, or never answer, are left
 * out. The list overload starts one such measurement per host concurrently and returns a single
 * dictionary once all have finished.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Core.RealTimeNetwork
{
    public class LatencyEvaluator
    {
        private const int NUMBER_OF_ATTEMPTS = 3;
        private const int TIMEOUT_MS = 1000;

        /// <summary>
        /// Only hosts with at least one successful ping appear in the result. An empty host list
        /// returns an empty dictionary.
        /// </summary>
        public async Task<Dictionary<string, long>> EvaluateAverageLatencies(
            List<string> hostnameOrAddresses,
            int numberOfAttempts = NUMBER_OF_ATTEMPTS,
            int timeoutMs = TIMEOUT_MS)
        {
            Dictionary<string, long> latencies = new Dictionary<string, long>();
            List<Task> pingTasks = new List<Task>();

            foreach (string hostnameOrAddress in hostnameOrAddresses)
            {
                pingTasks.Add(
                    EvaluateAverageLatencies(hostnameOrAddress, latencies, numberOfAttempts, timeoutMs)
                );
            }

            await Task.WhenAll(pingTasks);

            return latencies;
        }

        private async Task EvaluateAverageLatencies(
            string hostnameOrAddress,
            Dictionary<string, long> latencies,
            int numberOfAttempts,
            int timeoutMs)
        {
            long? evaluatedLatency =
                await EvaluateAverageLatency(hostnameOrAddress, numberOfAttempts, timeoutMs);

            // A host is added only when a latency was measured, so a missing key means that host
            // failed.
            if (evaluatedLatency != null)
            {
                latencies.Add(hostnameOrAddress, (long) evaluatedLatency);   
            }
        }

        public async Task<long?> EvaluateAverageLatency(
            string hostnameOrAddress,
            int numberOfAttempts = NUMBER_OF_ATTEMPTS,
            int timeoutMs = TIMEOUT_MS)
        {
            IPHostEntry ipHostEntry;
            try
            {
                // May give multiple IP per host, picking [0]
                ipHostEntry = await Dns.GetHostEntryAsync(hostnameOrAddress);

                // Pinging needs an address, so an empty list ends the measurement here with a
                // logged error.
                if (ipHostEntry == null || ipHostEntry.AddressList.Length == 0)
                {
                    IDrasarioLogger.LogError<CoreTags.Network>(
                        GetType().Name,
                        $"Empty addresses from {hostnameOrAddress}. IPv6 addresses might get filtered out.");

                    return null;
                }
            }
            catch (Exception e)
            {
                IDrasarioLogger.LogError<CoreTags.Network>(
                    GetType().Name,
                    $"Could not resolve hostname {hostnameOrAddress} : " +
                    $"{e.GetType()} : " +
                    $"{e.Message}");

                return null;
            }

            Stopwatch elapseTime = new Stopwatch();

            long latenciesSum = 0;
            int numberOfSuccessfulAttempts = 0;
            // Each attempt creates a fresh Ping. Failures are logged and skipped, and only
            // successful attempts count toward the average.
            for (int i = 0; i < numberOfAttempts; ++i)
            {
                Ping pingUtility = null;
                try
                {
                    pingUtility = new Ping(ipHostEntry.AddressList[0].ToString());

                    elapseTime.Restart();
                            
                    // Ping is polled rather than awaited: each pass yields and re-checks isDone.
                    // Going past timeoutMs throws into the catch below, so that attempt counts as
                    // failed.
                    while (!pingUtility.isDone)
                    {
                        if (elapseTime.ElapsedMilliseconds >= timeoutMs)
                        {
                            throw new Exception($"Ping request timeout with time above threshold {timeoutMs}");
                        }

                        await Task.Yield(); // await next frame
                    }

                    elapseTime.Reset();

                    latenciesSum += pingUtility.time;
                    ++numberOfSuccessfulAttempts;
                }
                catch (Exception e)
                {
                    IDrasarioLogger.LogError<CoreTags.Network>(
                        GetType().Name,
                        $"Exception when pinging {hostnameOrAddress} : " +
                        $"{e.GetType()} : " +
                        $"{e.Message}");
                }
                finally
                {
                    // DestroyPing runs whether the attempt succeeded, timed out or threw,
                    // releasing each Ping before the next one is created.
                    pingUtility?.DestroyPing();
                }
            }

            if (numberOfSuccessfulAttempts == 0)
            {
                return null;
            }

            // Integer division truncates. For example, 31 + 30 + 30 over 3 successful attempts
            // gives 30.
            return latenciesSum / numberOfSuccessfulAttempts;
        }
    }
}
