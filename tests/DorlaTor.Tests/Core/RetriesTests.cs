using System;
using System.Collections.Generic;
using Xunit;

namespace DorlaTor.Tests.Core
{
    public class RetriesTests
    {
        [Fact]
        public void WithRetriesRunsAgainAfterAFailureAndGivesUpAfterTheRetries()
        {
            var attempts = new List<int>();
            Retries.WithRetries(i => { attempts.Add(i); if (i < 1) throw new InvalidOperationException(); }, retries: 2)();
            Assert.Equal(new[] { 0, 1 }, attempts);

            attempts.Clear();
            var action = Retries.WithRetries(i => { attempts.Add(i); throw new InvalidOperationException("attempt " + i); }, retries: 2);
            Assert.Equal("attempt 2", Assert.Throws<InvalidOperationException>(action).Message);
            Assert.Equal(new[] { 0, 1, 2 }, attempts);
        }

        [Fact]
        public void TheHandlerDecidesWhetherTheExceptionGoesOn()
        {
            Exception handled = null;
            Retries.InvokeWithTryCatch<InvalidOperationException>(() => throw new InvalidOperationException(), ex => { handled = ex; return true; });
            Assert.NotNull(handled);

            Assert.Throws<InvalidOperationException>(() =>
                Retries.InvokeWithTryCatch<InvalidOperationException>(() => throw new InvalidOperationException(), ex => false));
            Assert.Throws<ArgumentException>(() =>
                Retries.InvokeWithTryCatch<InvalidOperationException>(() => throw new ArgumentException(), ex => true));
        }
    }
}
