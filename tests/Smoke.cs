using System;
using CacheProvider;
using Xunit;

namespace CacheProvider.Tests
{
    public class Smoke
    {
        [Fact]
        public void PutGet()
        {
            Assert.True(CacheBroker.Put("a", "b"));
            Assert.Equal("b", CacheBroker.Get("a"));
        }
    }
}
