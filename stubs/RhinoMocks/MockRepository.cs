// Stand-in for Rhino Mocks (not served by the registry): strict record-and-replay mocks with only
// the members the tests call. Proxies come from Castle DynamicProxy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Castle.DynamicProxy;
using Rhino.Mocks.Constraints;

namespace Rhino.Mocks
{
    public class MockRepository
    {
        private static readonly ProxyGenerator Generator = new ProxyGenerator();

        [ThreadStatic]
        internal static Expectation LastExpectation;

        private readonly List<Expectation> _expectations = new List<Expectation>();
        private bool _replaying;

        public T StrictMock<T>() where T : class
        {
            return (T)Generator.CreateInterfaceProxyWithoutTarget(typeof(T), new Recorder(this));
        }

        public void ReplayAll()
        {
            _replaying = true;
        }

        public void VerifyAll()
        {
            var unmet = _expectations.Where(e => !e.Met).Select(e => e.Method.Name).ToList();
            if (unmet.Count > 0)
            {
                // Unmet expectations surface as InvalidOperationException in this stub, where
                // Rhino Mocks throws ExpectationViolationException.
                throw new InvalidOperationException("Expected calls that were not made: " + string.Join(", ", unmet));
            }
        }

        private sealed class Recorder : IInterceptor
        {
            private readonly MockRepository _repository;

            public Recorder(MockRepository repository)
            {
                _repository = repository;
            }

            public void Intercept(IInvocation invocation)
            {
                var returnType = invocation.Method.ReturnType;
                if (!_repository._replaying)
                {
                    LastExpectation = new Expectation(invocation.Method, invocation.Arguments);
                    _repository._expectations.Add(LastExpectation);
                    invocation.ReturnValue = returnType.IsValueType && returnType != typeof(void) ? Activator.CreateInstance(returnType) : null;
                    return;
                }

                var expectation = _repository._expectations.FirstOrDefault(e => !e.Met && e.Matches(invocation.Method, invocation.Arguments));
                if (expectation == null)
                {
                    // A call with no matching unmet expectation throws InvalidOperationException
                    // here, where Rhino Mocks' strict mocks throw ExpectationViolationException.
                    throw new InvalidOperationException("Unexpected call: " + invocation.Method.Name);
                }

                expectation.Met = true;
                if (expectation.Exception != null)
                {
                    throw expectation.Exception;
                }
                invocation.ReturnValue = expectation.ReturnValue;
            }
        }
    }

    internal class Expectation
    {
        private readonly object[] _arguments;

        public Expectation(MethodInfo method, object[] arguments)
        {
            Method = method;
            _arguments = arguments;
        }

        public MethodInfo Method { get; private set; }
        public bool Met { get; set; }
        public bool IgnoreArguments { get; set; }
        public AbstractConstraint[] Constraints { get; set; }
        public object ReturnValue { get; set; }
        public Exception Exception { get; set; }

        public bool Matches(MethodInfo method, object[] arguments)
        {
            if (method != Method)
            {
                return false;
            }
            if (Constraints != null)
            {
                return Constraints.Length == arguments.Length && Constraints.Zip(arguments, (c, a) => c.Eval(a)).All(ok => ok);
            }
            return IgnoreArguments || _arguments.SequenceEqual(arguments);
        }
    }
}
