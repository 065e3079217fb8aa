// Stand-in for Rhino Mocks (not served by the registry): the argument constraints the tests use.
namespace Rhino.Mocks.Constraints
{
    public abstract class AbstractConstraint
    {
        public abstract bool Eval(object obj);
    }

    public static class Is
    {
        public static AbstractConstraint TypeOf<T>()
        {
            return new TypeOfConstraint<T>();
        }

        private sealed class TypeOfConstraint<T> : AbstractConstraint
        {
            public override bool Eval(object obj)
            {
                return obj is T;
            }
        }
    }
}
