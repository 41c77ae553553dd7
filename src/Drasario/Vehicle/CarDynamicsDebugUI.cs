/*
 * Runs the car's dynamics debug panel. It registers six screens with the DynamicsDebugUI base.
 * Each frame, once a Dynamics is present, it fills a CarMotionDebug snapshot from it and passes
 * the parts each visible screen needs to that screen's axle, wheel, shaft, material, aero and
 * network widgets. The snapshot is created once in Awake and refilled every frame, so all screens
 * read data filled in the same Update. Screens that are not active and enabled are skipped, and
 * their widgets keep showing the last values written.
 */
using UnityEngine;
using Drasario.Common;

namespace Drasario.Vehicle
{
    public class CarDynamicsDebugUI : DynamicsDebugUI
    {
        /// <summary>
        /// Each Header group pairs a screen with the widgets that Update writes only while that
        /// screen is active and enabled.
        /// </summary>
        [SerializeField]
        [Header("Axle")]
        private DynamicsDebugScreenUI _screenAxle;

        [SerializeField]
        private AxleDebugUIMechanism _frontAxleDebugUI;

        [SerializeField]
        private AxleDebugUIMechanism _rearAxleDebugUI;

        [SerializeField]
        [Header("AxleForce")]
        private DynamicsDebugScreenUI _screenFriction;

        [SerializeField]
        private AxleFrictionDebugUIMechanism _frontAxleFrictionDebugUI;

        [SerializeField]
        private AxleFrictionDebugUIMechanism _rearAxleFrictionDebugUI;

        [SerializeField]
        [Header("Shaft")]
        private DynamicsDebugScreenUI _screenShaft;

        [SerializeField]
        private ShaftDebugUIMechanism _engineShaft;

        [SerializeField]
        private ShaftDebugUIMechanism _clutchShaft;

        [SerializeField]
        private ShaftDebugUIMechanism _gearboxShaft;

        [SerializeField]
        private ShaftDebugUIMechanism _differentialFirstShaft;

        [SerializeField]
        private ShaftDebugUIMechanism _differentialSecondShaft;

        /// <summary>
        /// Per-axle averaged wheel speeds, written as part of the shaft screen rather than the axle
        /// screen.
        /// </summary>
        [SerializeField]
        private DynamicsDebugUIValues _frontAxleVelocity;

        [SerializeField]
        private DynamicsDebugUIValues _rearAxleVelocity;

        [SerializeField]
        [Header("Material")]
        private DynamicsDebugScreenUI _screenMaterialData;

        [SerializeField]
        private MaterialDataUIMechanism _frontLeftWheelMaterialDataDebugUI;

        [SerializeField]
        private MaterialDataUIMechanism _frontRightWheelMaterialDataDebugUI;

        [SerializeField]
        private MaterialDataUIMechanism _rearLeftWheelMaterialDataDebugUI;

        [SerializeField]
        private MaterialDataUIMechanism _rearRightWheelMaterialDataDebugUI;

        [SerializeField]
        [Header("Aero")]
        private DynamicsDebugScreenUI _screenAero;

        [SerializeField]
        private AeroMotionDebugUI _aeroMotionDebugUI;

        [SerializeField]
        [Header("Network")]
        private DynamicsDebugScreenUI _screenNetwork;

        [SerializeField]
        private NetworkDebugUI _networkDebugUI;

        protected override void Awake()
        {
            // The car snapshot is assigned before base.Awake is called, so it already exists while
            // the base class runs its own Awake.
            _motionDebug = new CarMotionDebug();
            base.Awake();

            // Screens are passed to AddScreen in this order, which differs from the field order:
            // aero is registered before shaft.
            AddScreen(_screenAxle);
            AddScreen(_screenFriction);
            AddScreen(_screenAero);
            AddScreen(_screenShaft);
            AddScreen(_screenMaterialData);
            AddScreen(_screenNetwork);
        }

        protected override void Update()
        {
            // The base update runs first on every frame; the widgets below are refreshed only
            // while Dynamics is non-null.
            base.Update();

            if (Dynamics != null)
            {
                // Awake stored a CarMotionDebug in _motionDebug, so this cast yields that same
                // snapshot object each frame.
                CarMotionDebug carMotionDebug = _motionDebug as CarMotionDebug;
                CarMotion carMotion = carMotionDebug.CarMotion;
                // The snapshot is filled once per frame before any screen reads from it, however
                // many screens are visible.
                _motionDebug.FillFromNativeDynamics(Dynamics);

                // Each axle widget gets the axle's own motion plus both of its wheels' motions,
                // left first, then right.
                if (_screenAxle.isActiveAndEnabled)
                {
                    _frontAxleDebugUI.SetValues(carMotion.FrontAxleMotion, carMotionDebug.FrontLeftWheelMotion,
                        carMotionDebug.FrontRightWheelMotion);
                    _rearAxleDebugUI.SetValues(carMotion.RearAxleMotion, carMotionDebug.RearLeftWheelMotion,
                        carMotionDebug.RearRightWheelMotion);
                }

                if (_screenFriction.isActiveAndEnabled)
                {
                    _frontAxleFrictionDebugUI.SetValues(carMotionDebug.FrontLeftWheelMotion,
                        carMotionDebug.FrontRightWheelMotion);
                    _rearAxleFrictionDebugUI.SetValues(carMotionDebug.RearLeftWheelMotion,
                        carMotionDebug.RearRightWheelMotion);
                }

                if (_screenMaterialData.isActiveAndEnabled)
                {
                    _frontLeftWheelMaterialDataDebugUI.SetValues(
                        carMotionDebug.FrontLeftWheelMotion.MaterialDataMotion);
                    _frontRightWheelMaterialDataDebugUI.SetValues(
                        carMotionDebug.FrontRightWheelMotion.MaterialDataMotion);
                    _rearLeftWheelMaterialDataDebugUI.SetValues(
                        carMotionDebug.RearLeftWheelMotion.MaterialDataMotion);
                    _rearRightWheelMaterialDataDebugUI.SetValues(
                        carMotionDebug.RearRightWheelMotion.MaterialDataMotion);
                }

                if (_screenShaft.isActiveAndEnabled)
                {
                    _engineShaft.SetValues(carMotionDebug.ShaftMotionEngine);
                    _clutchShaft.SetValues(carMotionDebug.ShaftMotionClutch);
                    _gearboxShaft.SetValues(carMotionDebug.ShaftMotionGearBox);
                    _differentialFirstShaft.SetValues(carMotionDebug.ShaftMotionDifferentialFirst);
                    _differentialSecondShaft.SetValues(carMotionDebug.ShaftMotionDifferentialSecond);
                    // Each axle's speed is the mean of its two wheels' contact-patch angular
                    // velocities; for example, left 40 and right 44 give 42.
                    var frontvelocity = (carMotionDebug.FrontLeftWheelMotion.ContactPatchMotion.AngularVelocity +
                                         carMotionDebug.FrontRightWheelMotion.ContactPatchMotion.AngularVelocity) *
                                        0.5f;
                    _frontAxleVelocity.SetValue(frontvelocity);
                    var rearVelocity = (carMotionDebug.RearLeftWheelMotion.ContactPatchMotion.AngularVelocity +
                                        carMotionDebug.RearRightWheelMotion.ContactPatchMotion.AngularVelocity) * 0.5f;
                    _rearAxleVelocity.SetValue(rearVelocity);
                }

                // Aero and network each have a single widget that takes its whole motion object.
                if (_screenAero.isActiveAndEnabled)
                {
                    _aeroMotionDebugUI.SetValues(carMotionDebug.AeroMotion);
                }

                if (_screenNetwork.isActiveAndEnabled)
                {
                    _networkDebugUI.SetValues(carMotionDebug.NetworkMotion);
                }
            }
        }
    }
}
