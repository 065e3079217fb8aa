// Stand-in for Rhino Mocks (not served by the registry): the call options the tests use.
using System;
using Rhino.Mocks.Constraints;

namespace Rhino.Mocks
{
    public interface IMethodOptions<T>
    {
        IMethodOptions<T> IgnoreArguments();
        IMethodOptions<T> Constraints(params AbstractConstraint[] constraints);
        IMethodOptions<T> Return(T value);
        IMethodOptions<T> Throw(Exception exception);
    }

    public static class Expect
    {
        /// <summary>The value is the recorded call's result; the options apply to that call.</summary>
        public static IMethodOptions<T> Call<T>(T ignored)
        {
            return new MethodOptions<T>(MockRepository.LastExpectation);
        }
    }

    public static class LastCall
    {
        public static IMethodOptions<object> Throw(Exception exception)
        {
            return new MethodOptions<object>(MockRepository.LastExpectation).Throw(exception);
        }
    }

    internal class MethodOptions<T> : IMethodOptions<T>
    {
        private readonly Expectation _expectation;

        public MethodOptions(Expectation expectation)
        {
            if (expectation == null)
            {
                throw new InvalidOperationException("No call has been recorded on a mock.");
            }
            _expectation = expectation;
        }

        public IMethodOptions<T> IgnoreArguments()
        {
            _expectation.IgnoreArguments = true;
            return this;
        }

        public IMethodOptions<T> Constraints(params AbstractConstraint[] constraints)
        {
            _expectation.Constraints = constraints;
            return this;
        }

        public IMethodOptions<T> Return(T value)
        {
            _expectation.ReturnValue = value;
            return this;
        }

        public IMethodOptions<T> Throw(Exception exception)
        {
            _expectation.Exception = exception;
            return this;
        }
    }
}
