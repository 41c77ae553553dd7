/*
 * Places one rotated RPM label: the container takes the given Euler rotation and, unless
 * rotateNumber is set, the inner label gets Euler(-rotation) locally, which for a rotation about a
 * single axis keeps the label upright; the text and colour are set alongside.
 */
using TMPro;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class RPMNumberContainerUI : MonoBehaviour
    {
        [SerializeField]
        private Transform _rpmNumberObject;
        [SerializeField]
        private TextMeshProUGUI _rpmNumberText;

        public void Initialize(int rpmNumber, Vector3 eulerRotation, Color color, bool rotateNumber)
        {
            transform.rotation = Quaternion.Euler(eulerRotation);
            _rpmNumberObject.localRotation = rotateNumber ? Quaternion.identity : Quaternion.Euler(-eulerRotation);
            _rpmNumberText.text = string.Format("{0}", rpmNumber);
            _rpmNumberText.color = color;
        }

        public void ChangeColor(Color color)
        {
            _rpmNumberText.color = color;
        }
    }
}
