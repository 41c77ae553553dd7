/*
 * Writes an influence into a one-dimensional heatmap buffer laid across the track width. Each
 * overload turns a lateral span, centre deviation plus or minus half a width, into a floored start
 * index and a ceiled end index. It uses heatmap resolution over track width and the path centre
 * index, then visits cells from start up to but not including end. Repulsion maps get the
 * influence in every covered cell, while attraction maps convert it to a ushort and write it only
 * where it exceeds the cell's current value.
 */
using Unity.Burst;
using Unity.Entities;

namespace Drasario.Ai.DOTS {
    static class HeatmapInfluenceHelper {
        internal static void FillHeatmap(ref DynamicBuffer<RepulsionMapElement> mapElements,
            in AiHeatmapSettingsBlob heatmapSettingsBlob,
            in HeatMapData heatmapData,
            float influence,
            float influenceLateralDeviation,
            float halfWidth
        ) {
            var mapTrackData = heatmapData.mapTrackData;
            byte heatmapResolution = heatmapSettingsBlob.heatmapResolution;
            // Cells per unit of lateral distance, as float division. For example, a resolution of
            // 64 over a width of 16 gives 4 cells per unit.
            float indexPerDistance = heatmapResolution / mapTrackData.width;
            byte startIndex = HeatMapHelpers.GetFlooredHeatmapIndexFromDistanceToOrigin(
                influenceLateralDeviation - halfWidth,
                mapTrackData.pathCenterIndex,
                indexPerDistance,
                heatmapResolution
            );

            var endIndex = HeatMapHelpers.GetCeiledHeatmapIndexFromDistanceToOrigin(
                influenceLateralDeviation + halfWidth,
                mapTrackData.pathCenterIndex,
                indexPerDistance,
                heatmapResolution
            );

            // The end index is exclusive, so a span whose floored and ceiled indices coincide
            // touches no cell.
            for (int index = startIndex, loopEndIndex = endIndex; index < loopEndIndex; ++index) {
                var element = mapElements[index];
                // Every covered cell receives the influence whatever its current value, unlike the
                // attraction overloads, which compare first.
                element.AddNormalizedRepulsion(influence);
                mapElements[index] = element;
            }
        }

        internal static void FillHeatmap(ref DynamicBuffer<AttractionMapElement> mapElements,
            in AiHeatmapSettingsBlob heatmapSettingsBlob,
            in HeatMapData heatmapData,
            HeatmapElementRegistered element
        ) {
            var mapTrackData = heatmapData.mapTrackData;
            byte heatmapResolution = heatmapSettingsBlob.heatmapResolution;
            float indexPerDistance = heatmapResolution / mapTrackData.width;

            // The span is centred on the element's lateral deviation. For example, deviation 2 and
            // width 3 cover 0.5 to 3.5 from the path centre.
            float halfWidth = element.width * 0.5f;
            var startIndex = HeatMapHelpers.GetFlooredHeatmapIndexFromDistanceToOrigin(
                element.lateralDeviation - halfWidth,
                mapTrackData.pathCenterIndex,
                indexPerDistance,
                heatmapResolution
            );

            var endIndex = HeatMapHelpers.GetCeiledHeatmapIndexFromDistanceToOrigin(
                element.lateralDeviation + halfWidth,
                mapTrackData.pathCenterIndex,
                indexPerDistance,
                heatmapResolution
            );

            for (int index = startIndex, maxIndex = endIndex; index < maxIndex; ++index) {
                // The influence function gets the cell index and the span bounds, so it can shape
                // the value across the span. Its sign is dropped before conversion.
                ushort influence = HeatMapHelpers.ComputeHeatmapValueFromRatio(
                    System.Math.Abs(
                        element.influenceFunction.Invoke(
                            element.MaxInfluence,
                            index,
                            element.width,
                            startIndex,
                            endIndex
                        )
                    )
                );
                // Only cells whose current value is below the new influence are written, so weaker
                // influences leave existing values untouched.
                if (influence > mapElements[index].value) {
                    var newElement = mapElements[index];
                    newElement.AddRawAttraction(influence);
                    mapElements[index] = newElement;
                }
            }
        }

        internal static void FillHeatmap(ref DynamicBuffer<AttractionMapElement> mapElements,
            in AiHeatmapSettingsBlob heatmapSettingsBlob,
            in HeatMapData heatmapData,
            HeatmapInfluencerRegistered element
        ) {
            var mapTrackData = heatmapData.mapTrackData;
            byte heatmapResolution = heatmapSettingsBlob.heatmapResolution;
            float indexPerDistance = heatmapResolution / mapTrackData.width;

            float halfWidth = element.width * 0.5f;
            var startIndex = HeatMapHelpers.GetFlooredHeatmapIndexFromDistanceToOrigin(
                element.lateralDeviation - halfWidth,
                mapTrackData.pathCenterIndex,
                indexPerDistance,
                heatmapResolution
            );

            int endIndex = HeatMapHelpers.GetCeiledHeatmapIndexFromDistanceToOrigin(
                element.lateralDeviation + halfWidth,
                mapTrackData.pathCenterIndex,
                indexPerDistance,
                heatmapResolution
            );

            // A single value for the whole span, computed once outside the loop from the magnitude
            // of the influencer's influence.
            ushort influence = HeatMapHelpers.ComputeHeatmapValueFromRatio(
                System.Math.Abs(element.Influence)
            );

            for (int index = startIndex, maxIndex = endIndex; index < maxIndex; ++index) {
                if (influence > mapElements[index].value) {
                    var newElement = mapElements[index];
                    newElement.AddRawAttraction(influence);
                    mapElements[index] = newElement;
                }
            }
        }
    }
}
