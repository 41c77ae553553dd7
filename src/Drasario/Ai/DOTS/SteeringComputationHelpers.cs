using System.Runtime.CompilerServices;
using Drasario.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Stateless helpers marked for aggressive inlining; all state goes in through arguments or
    /// ref/in parameters.
    /// </summary>
    public static class SteeringComputationHelpers
    {
        /// <summary>
        /// 두 점 간 조향 방향과 부호를 계산합니다. Atan2 대신 벡터 내적/외적을 사용해 연산량을 줄입니다.
        /// </summary>
        /// <param name="steeringReferencePosition">조향 기준 위치 (보통 엔티티의 현재 위치)</param>
        /// <param name="steeringTargetPosition">조향 목표 위치 (경로 상 추종점 등)</param>
        /// <param name="forwardDirection">엔티티의 전방 방향 (정규화된 값)</param>
        /// <param name="upDirection">엔티티의 상향 방향 (rotation axis, 정규화된 값)</param>
        /// <param name="distanceEpsilon">목표 위치가 기준 위치와 거의 같다고 판단하는 허용 오차</param>
        /// <returns>각도(라디안)와 부호 계수를 담은 결과 구조체</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static SteeringAngleData ComputeSteeringData(float3 steeringReferencePosition,
                                                             float3 steeringTargetPosition,
                                                             float3 forwardDirection,
                                                             float3 upDirection,
                                                             float distanceEpsilon = 0.001f)
        {
            float3 toTarget = steeringTargetPosition - steeringReferencePosition;
            float distance = math.length(toTarget);

            // A target sitting on the reference point has no direction; returning zero angle and
            // zero sign avoids a division by zero and a NaN from acos.
            if (distance < distanceEpsilon)
                return new SteeringAngleData(0f, 0f);

            // Dividing by the length is only done past the epsilon check, so distance is never
            // zero here and the normalized vector is finite.
            float3 toTargetNormalized = toTarget / distance;

            // 전방과의 각도
            float angle = math.acos(math.clamp(math.dot(forwardDirection, toTargetNormalized), -1f, 1f));

            // 부호(좌/우)
            float3 cross = math.cross(forwardDirection, toTargetNormalized);
            // signCoef is not a pure sign: it equals sin of the angle times how well the turn axis
            // lines up with upDirection, so for unit inputs it lies in [-1, 1] and its magnitude
            // grows with how far off-axis the target is. The straight-line damping below relies on
            // that magnitude.
            float signCoef = math.dot(cross, upDirection);

            // math.sign maps a zero signCoef to 0, so a target dead behind the entity (angle near
            // pi, cross product near zero) yields a zero angle, not pi.
            return new SteeringAngleData(angle * math.sign(signCoef), signCoef);
        }

        /// <summary>
        /// 곡률 반경(curvature radius)과 종방향 속도(longitudinal velocity)를 이용해 스티어링 타겟까지의 거리를 계산한다.
        ///
        /// <para><b>개요</b></para>
        /// 이 함수는 다음 정보를 종합해서
        /// "스티어링 계산에 사용할 경로 상의 목표점을 엔티티로부터 몇 m 앞에 둬야 하는지"를 구한다.
        /// <list type="number">
        ///     <item><description>곡률 반경 (targetCurvatureRadius)</description></item>
        ///     <item><description>종방향 속도 (longitudinalVelocity)</description></item>
        /// </list>
        /// 계산 과정:
        /// <list type="number">
        ///     <item>
        ///         <description>steeringTargetCoefFromCurvatureRadiusCurve(곡률 기반 커브)로부터 "거리 비율(coefficient)"을 구한다.</description>
        ///     </item>
        ///     <item>
        ///         <description>속도를 velocityRange 범위로 클램프한 뒤, [0,1] 구간의 speedRatio로 정규화한다.</description>
        ///     </item>
        ///     <item>
        ///         <description>curvatureCoef와 speedRatio를 curvatureLerpRatio로 가중 평균해
        ///         최종 혼합 비율(mixedRatio)을 만든다.</description>
        ///     </item>
        ///     <item>
        ///         <description>mixedRatio를 distanceInterval(최소~최대 거리) 범위로 선형 보간(Lerp)해 최종 타겟 거리를 반환한다.</description>
        ///     </item>
        /// </list>
        /// </summary>
        /// <param name="settings">
        /// 스티어링 타겟 설정값 모음.
        /// 해당 로직에 사용되는 값:
        /// <list type="bullet">
        ///     <item><description><see cref="SteeringTargetSettingsBlob.velocityRange"/>: 속도 클램프 범위 (x = 최소, y = 최대)</description></item>
        ///     <item><description><see cref="SteeringTargetSettingsBlob.distanceInterval"/>: 최종 거리 범위 (x = 최소 거리, y = 최대 거리)</description></item>
        ///     <item><description><see cref="SteeringTargetSettingsBlob.curvatureLerpRatio"/>: 곡률/속도 혼합 비율 (0 ~ 1)</description></item>
        /// </list>
        /// </param>
        /// <param name="targetCurvatureRadius">타겟 지점의 곡률 반경 값</param>
        /// <param name="longitudinalVelocity">엔티티의 현재 종방향(롱) 속도 값</param>
        /// <returns>최종적으로 계산된 스티어링 타겟 거리(m 단위)</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeSteeringTargetDistance(
            in SteeringTargetSettingsBlob settings,
            float targetCurvatureRadius,                                                                                                       // 타겟 지점의 곡률 반경 값
            float longitudinalVelocity,                                                                                                        // 엔티티의 현재 종방향(롱) 속도 값
            ref AnimationCurve steeringTargetCoefFromCurvatureRadiusCurve)
        {
            // 1) 곡률 반경 -> 거리 계수 (0 ~ 1)

            var steeringTargetCoef =
                math.clamp(AnimationCurveEvaluator.Evaluate(math.abs(targetCurvatureRadius),
                                                            ref steeringTargetCoefFromCurvatureRadiusCurve),
                           0.0f,
                           1.0f);

            // 2) 속도를 설정된 속도 범위(velocityRange)로 클램프 후 [0,1] 정규화
            float velocity = math.clamp(
                                         math.abs(longitudinalVelocity),
                                         settings.velocityRange.x,
                                         settings.velocityRange.y
                                       );

            // velocityRange.x(저속) ~ velocityRange.y(고속)을 0 ~ 1로 보간한 값
            // 예: velocity == velocityRange.x 이면 speedRatio = 0,
            //     velocity == velocityRange.y 이면 speedRatio = 1
            float speedRatio = math.unlerp(settings.velocityRange.x, settings.velocityRange.y, velocity);

            // 3) 곡률(steeringTargetCoef)와 속도(speedRatio)를 혼합하여 최종 비율(mixedRatio)을 계산
            // curvatureLerpRatio 비율을 곡률 영향에,
            // (1 - curvatureLerpRatio) 비율을 속도 영향에 적용하여 가중평균한다.
            //   - curvatureLerpRatio == 1.0 → steeringTargetCoef 만 사용(곡률 중심)
            //   - curvatureLerpRatio == 0.0 → speedRatio 만 사용(속도 중심)
            //   - 0.0 ~ 1.0 사이 값 → 곡률과 속도 정보를 함께 반영
            float mixedRatio = steeringTargetCoef * settings.curvatureLerpRatio +
                               speedRatio      * (1.0f - settings.curvatureLerpRatio);

            // 최종 타겟 거리 = distanceInterval 범위에서 mixedRatio로 선형 보간한 값
            return math.lerp(settings.distanceInterval.x, // 최소 거리 (mixedRatio == 0)
                             settings.distanceInterval.y, // 최대 거리 (mixedRatio == 1)
                             mixedRatio);
        }

        /// <summary>
        /// 트랙 좌표계(도로 정렬)에서 측면 편차 타깃의 월드좌표를 추출합니다.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 ComputeTrackSteeringTargetPosition(in PathLateralDeviationTarget pathLateralDeviationTarget,
                                                                 in MapPlaneData mapPlaneData)
        {
            // The deviation is applied only along the plane's right axis from its origin; no path
            // lookup or alignment is done in this overload.
            return mapPlaneData.origin + mapPlaneData.right * pathLateralDeviationTarget.value;
        }

        /// <summary>
        /// 트랙 좌표계(도로 정렬)에서 측면 편차 타깃의 월드좌표를 추출합니다.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 ComputeTrackSteeringTargetPosition(float lateralDeviationTarget,
                                                                 float3 entityPosition,
                                                                 in MapPlaneData mapPlaneData,
                                                                 in IndexedPathRegistration indexedPathRegistration,
                                                                 in DynamicBuffer<PathNode> pathNodeBuffer,
                                                                 in float distance)
        {
            // 이정표 정보 산출
            bool isValidPath = PathTraversalRequests.TryTraversePath(
                                                                     indexedPathRegistration.value.pathRegistrationData,
                                                                     distance,
                                                                     pathNodeBuffer,
                                                                     out IndexedPathRegistrationData
                                                                         indexPathRegistrationData);

            // When the traversal finds no valid spot on the path, the map plane origin and axes
            // are used in its place, so a position is always returned.
            if (isValidPath == false)
            {
                return AlignTrackSteeringTargetPosition(mapPlaneData.origin,
                                                         entityPosition,
                                                         mapPlaneData.right,
                                                         mapPlaneData.normal);
            }

            // Position, right and normal are all interpolated with the same traversal result, so
            // they describe one point on the path.
            float3 wayPosition  = PathHelpers.GetLerpedPosition(pathNodeBuffer, indexPathRegistrationData);
            float3 wayRight     = PathHelpers.GetLerpedRightDirection(pathNodeBuffer, indexPathRegistrationData);
            float3 wayNormal    = PathHelpers.GetLerpedNormal(pathNodeBuffer, indexPathRegistrationData);

            // The lateral deviation is measured along the path's own right direction at that
            // point, so positive values move the aim point toward wayRight.
            float3 steeringPosition = wayPosition + wayRight * lateralDeviationTarget;

            return AlignTrackSteeringTargetPosition(steeringPosition, 
                                                    entityPosition, 
                                                    wayRight, 
                                                    wayNormal);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 AlignTrackSteeringTargetPosition(float3 steeringPosition, 
                                                               float3 entityPosition,
                                                               float3 mapRight,
                                                               float3 mapNormal)
        {
            // Direction runs from the aim point to the entity, so a positive projection means the
            // entity is already past the aim point along this axis.
            float3 dir = entityPosition - steeringPosition;

            float3 right = math.cross(mapNormal, mapRight);

            // Projects the entity-to-steering offset onto the sideways axis built from normal and
            // right, so only the along-track component is kept.
            float targetRightDot = math.dot(math.normalize(right), dir);
            // Rounding to two decimals drops sub-centimetre offsets; for example 0.004 becomes 0
            // and 1.236 becomes 1.24.
            targetRightDot = math.round(targetRightDot * 100f)/100f;
            // Negative projections are clamped to zero so the aim point is only ever pushed one
            // way along this axis, never pulled back toward the entity.
            targetRightDot = math.max(targetRightDot, 0f);

            // right is used unnormalized here while the projection used its normalized form; the
            // two match only when mapNormal and mapRight are perpendicular unit vectors.
            steeringPosition += right * targetRightDot;

            return steeringPosition;
        }


        /// <summary>
        /// 스티어링 목표 정보 각도 정보를 갱신한다.
        /// </summary>
        /// <param name="steeringTargetData">변경대상</param>
        /// <param name="steeringAngleComputationSettingsBlob">설정값</param>
        /// <param name="localToWorld">위치 정보</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void UpdateSteeringTargetAnglesData(ref SteeringTargetData             steeringTargetData, 
                                                           ref SteeringAngleComputationSettingsBlob steeringAngleComputationSettingsBlob, 
                                                           in AiLocalToWorld                        localToWorld)
        {
            // 1. 스티어링 각도 계산
            // 방향 계산
            float4x4    ltw     = localToWorld.value;
            // Forward is the local +Z axis in world space.
            float3      forward = ltw.GetRelativeDirection(new float3(0, 0, 1));
            // The local +Y axis is passed as the up axis for the sign test, so left and right are
            // judged around the entity's own vertical.
            float3      right   = ltw.GetRelativeDirection(new float3(0, 1, 0));

            ref SteeringTargetData  steeringTargetDataRef = ref steeringTargetData;
            SteeringAngleData       anglesData            = ComputeSteeringData(localToWorld.Position,
                                                                                     steeringTargetDataRef.position,
                                                                                     forward,
                                                                                     right);

            float maxAngleForStraightLine = steeringAngleComputationSettingsBlob.maxAngleForStraightLine;
            float maxSignCoefForStraightLine = steeringAngleComputationSettingsBlob.maxSignCoefForStraightLine;

            // 1.1. 슬기로운 실선판단 : 목표 위치가 엔티티 위치의 정중앙에 있을 경우 각도가 0에 가까워지는 현상을 위한 로직.
            if (math.abs(anglesData.angle) < maxAngleForStraightLine &&
                math.abs(anglesData.signCoef) < maxSignCoefForStraightLine)
            {
                // Within the near-straight cone the angle is scaled by a ratio taken from
                // pseudoStraightLineAngleReductionRatioRange, interpolated by |signCoef| from 0 to
                // maxSignCoefForStraightLine; the smaller the sideways offset, the closer the
                // ratio is to the range's x end.
                float angleReductionRatio =
                    MathUtils.ClampedIntervalLerp(math.abs(anglesData.signCoef),
                                                  0,
                                                  maxSignCoefForStraightLine,
                                                  steeringAngleComputationSettingsBlob
                                                     .pseudoStraightLineAngleReductionRatioRange.x,
                                                  steeringAngleComputationSettingsBlob
                                                     .pseudoStraightLineAngleReductionRatioRange.y);

                anglesData.angle *= angleReductionRatio;

                // After scaling, an angle still under the threshold is snapped to exactly zero so
                // the car holds a straight line instead of making tiny corrections.
                if (math.abs(anglesData.angle) < steeringAngleComputationSettingsBlob
                                                   .straightLineSteeringAngleThreshold)
                {
                    anglesData.angle = 0;
                }
            }

            // The sign coefficient is stored unchanged even when the angle is zeroed, so later
            // readers still see which side the target leans to.
            steeringTargetData.angle                  = anglesData.angle;
            steeringTargetData.steeringSignCoefficient = anglesData.signCoef;
        }
    }
}
