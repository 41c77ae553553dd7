/*
 * Displays one wheel's suspension and contact data. Awake creates, under _valuesRoot, any readout
 * left unassigned in the inspector, so a prefab may wire some widgets by hand and have the rest
 * generated. SetValues then pushes a WheelMotion into all nine readouts. Awake has to run before
 * SetValues; otherwise unassigned readouts are still null.
 */
using UnityEngine;

namespace Drasario.Vehicle
{
    public class WheelDebugUIMechanism : IDebugUIMechanism
    {
        /// <summary>
        /// Parent for generated readouts; it is needed only when at least one readout is
        /// unassigned.
        /// </summary>
        [SerializeField]
        GameObject _valuesRoot = default;

        [SerializeField]
        DynamicsDebugUIValues _damperVelocityDebugUI = default;
        [SerializeField]
        DynamicsDebugUIValues _suspensionImpulseDebugUI = default;
        [SerializeField]
        DynamicsDebugUIValues _suspensionAngularImpulseDebugUI = default;
        [SerializeField]
        DynamicsDebugUIValues _loadImpulseDebugUI = default;
        [SerializeField]
        DynamicsDebugUIValues _contactLateralDebugUI = default;
        [SerializeField]
        DynamicsDebugUIValues _contactNormalDebugUI = default;
        [SerializeField]
        DynamicsDebugUIValues _contactLongitudinalDebugUI = default;
        [SerializeField]
        DynamicsDebugUIValues _contactPositionDebugUI = default;
        [SerializeField]
        DynamicsDebugUIValues _contactNormalOffsetDebugUI = default;

        /// <summary>
        /// Unity's == null also matches destroyed or missing object references, so those readouts
        /// are replaced too. The Vector3 creator is used for the fields shown as vectors, and the
        /// plain one for scalar readouts.
        /// </summary>
        internal void Awake()
        {
            if (_damperVelocityDebugUI == null)
            {
                _damperVelocityDebugUI = CreateDynamicsDebugUIValues("DamperVelocity", _valuesRoot.transform);
            }

            if (_suspensionImpulseDebugUI == null)
            {
                _suspensionImpulseDebugUI = CreateDynamicsDebugUIValuesVector3("Suspension Imp.", _valuesRoot.transform);
            }

            if (_suspensionAngularImpulseDebugUI == null)
            {
                _suspensionAngularImpulseDebugUI = CreateDynamicsDebugUIValuesVector3("Suspension Ang. Imp.", _valuesRoot.transform);
            }

            if (_loadImpulseDebugUI == null)
            {
                _loadImpulseDebugUI = CreateDynamicsDebugUIValues("LoadImpulse", _valuesRoot.transform);
            }

            if (_contactLateralDebugUI == null)
            {
                _contactLateralDebugUI = CreateDynamicsDebugUIValuesVector3("ContactLateral", _valuesRoot.transform);
            }

            if (_contactNormalDebugUI == null)
            {
                _contactNormalDebugUI = CreateDynamicsDebugUIValuesVector3("ContactNormal", _valuesRoot.transform);
            }

            if (_contactLongitudinalDebugUI == null)
            {
                _contactLongitudinalDebugUI = CreateDynamicsDebugUIValuesVector3("Contact Long.", _valuesRoot.transform);
            }

            if (_contactPositionDebugUI == null)
            {
                _contactPositionDebugUI = CreateDynamicsDebugUIValuesVector3("Contact Pos", _valuesRoot.transform);
            }

            if (_contactNormalOffsetDebugUI == null)
            {
                _contactNormalOffsetDebugUI = CreateDynamicsDebugUIValues("ContactNormalOffset", _valuesRoot.transform);
            }
        }

        /// <summary>
        /// Suspension values come from SuspensionMotion and contact values from ContactInfosMotion.
        /// Each readout's SetValue overload is chosen by the type of the field passed in.
        /// </summary>
        internal void SetValues(WheelMotion wheelMotion)
        {
            _damperVelocityDebugUI.SetValue(wheelMotion.SuspensionMotion.DamperVelocity);
            _suspensionImpulseDebugUI.SetValue(wheelMotion.SuspensionMotion.SuspensionImpulse);
            _suspensionAngularImpulseDebugUI.SetValue(wheelMotion.SuspensionMotion.SuspensionAngularImpulse);
            _loadImpulseDebugUI.SetValue(wheelMotion.SuspensionMotion.LoadImpulse);
            _contactLateralDebugUI.SetValue(wheelMotion.ContactInfosMotion.ContactLateral);
            _contactNormalDebugUI.SetValue(wheelMotion.ContactInfosMotion.ContactNormal);
            _contactLongitudinalDebugUI.SetValue(wheelMotion.ContactInfosMotion.ContactLongitudinal);
            _contactPositionDebugUI.SetValue(wheelMotion.ContactInfosMotion.ContactPosition);
            _contactNormalOffsetDebugUI.SetValue(wheelMotion.ContactInfosMotion.ContactNormalOffset);
        }
    }
}
