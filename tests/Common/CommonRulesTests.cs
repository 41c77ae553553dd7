using System.Linq;
using System.Reflection;
using Drasario.Common;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.Common
{
    public class CommonRulesTests
    {
        [Fact]
        public void ShuffleBagHandsOutEachValueOncePerCycle()
        {
            var bag = new ShuffleBag<int>(new[] { 1, 2, 3 });
            int[] firstCycle = { bag.GetNext(), bag.GetNext(), bag.GetNext() };

            Assert.Equal(new[] { 1, 2, 3 }, firstCycle.OrderBy(v => v));
            Assert.Equal(0, bag.Cycles);
            bag.GetNext();
            Assert.Equal(1, bag.Cycles);
        }

        [Fact]
        public void ComputeBufferPoolRoundsSizesUpAndHandsBackAStoredBuffer()
        {
            var pool = new ComputeBufferPool();
            ComputeBuffer first = pool.New(300, 16, ComputeBufferType.Default);
            Assert.Equal(512, first.count);

            pool.Store(first);
            ComputeBuffer again = pool.New(200, 16, ComputeBufferType.Default);

            Assert.Same(first, again);
            pool.Clear();
        }

        public interface ISpecializedProxy : IProjectProxy { }
        public class BaseProxy : ISpecializedProxy { }
        public class GameProxy : BaseProxy { }

        public interface ISplitProxy : IProjectProxy { }
        public class FirstSplitProxy : ISplitProxy { }
        public class SecondSplitProxy : ISplitProxy { }

        [Fact]
        public void ProxyActivatorCreatesTheMostSpecializedProxyAndRefusesTwoHierarchies()
        {
            Assert.IsType<GameProxy>(ProxyActivator.Create<ISpecializedProxy>(typeof(ISpecializedProxy)));
            Assert.Throws<AmbiguousMatchException>(() => ProxyActivator.Create<ISplitProxy>(typeof(ISplitProxy)));
        }
    }
}
