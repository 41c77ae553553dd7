/*
 * Measures the average latency to the GameLift service endpoint of each given region and returns
 * it keyed by region name. Region names are mapped to endpoint host names, measured together by
 * LatencyEvaluator, and the results are mapped back to regions.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Core.RealTimeNetwork
{
    public class GameLiftLatenciesEvaluator
    {
        public async Task<Dictionary<string, long>> EvaluateAverageLatencies(List<string> regions)
        {
            //construct list of endpoints
            List<string> endpoints = new List<string>();
            foreach (var region in regions)
            {
                endpoints.Add(GameLiftEndpoint(region));
            }

            //evaluate latency
            var evaluator = new LatencyEvaluator();
            Dictionary<string, long> endpointAverageLatencies = await evaluator.EvaluateAverageLatencies(endpoints, 3, 1000);

            Dictionary<string, long> regionAverageLatencies = new Dictionary<string, long>();
            //Convert back endpoint names to region names
            foreach (var region in regions)
            {
                // Regions whose endpoint got no measured result are left out. A region listed
                // twice would make Add throw.
                if (endpointAverageLatencies.TryGetValue(GameLiftEndpoint(region), out long latency))
                {
                    regionAverageLatencies.Add(region, latency);
                }
            }

            return regionAverageLatencies;
        }

        private string GameLiftEndpoint(string region)
        {
            return $"gamelift.{region}.amazonaws.com";
        }
    }
}
