/*
 * Two Cinemachine extension contracts: one receives the racer it depends on, and the other can be
 * initialized.
 */
namespace Drasario.Racing.CinemachineCamera
{
    public interface IRacerDependentCinemachineExtension
    {
        void SetRacer(Drasario.Racing.Racer.IRacer racer);
    }

    public interface IVehicleCameraCinemachineExtension
    {
        void Initialize();
    }
}
