/*
 * Two ready-made callback shapes for IBaseOperation: one invokes an Action<bool> with IsSuccess,
 * the other also passes Data. A null callback is skipped, and both values are read only after
 * _Perform has finished.
 */
namespace Drasario.Core
{
    public abstract class IOperation : IBaseOperation<System.Action<bool>>
    {
        protected override void SummonCallback(System.Action<bool> callback)
        {
            callback?.Invoke(IsSuccess);
        }
    }

    public abstract class IOperation<t_data> : IBaseOperation<System.Action<bool, t_data>>
    {
        public abstract t_data Data { get; }

        protected override void SummonCallback(System.Action<bool, t_data> callback)
        {
            callback?.Invoke(IsSuccess, Data);
        }
    }
}
