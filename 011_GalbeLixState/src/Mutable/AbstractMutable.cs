/*
 * Holds one value replaced as a whole: ApplyModifier stores the function's result on the current
 * Entity.
 */
using System;

namespace GalbeLix.State.Mutable
{
    public class AbstractMutable<T>
    {
        public T Entity { get; private set; }

        public AbstractMutable(T entity)
        {
            Entity = entity;
        }

        public void ApplyModifier(Func<T, T> modifier)
        {
            Entity = modifier.Invoke(Entity);
        }
    }
}
