/*
 * Builds a delegate of an event's exact handler type that declares the handler's parameters but
 * ignores them, so a parameterless action can be attached to any event.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace CoreLibraries.Extensions
{
	public static class EventInfoExtensions
	{
		public static Delegate CreateHandler(this EventInfo eventInfo, Expression<Action> actionExpr)
		{
			var eventParams = eventInfo.EventHandlerType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType));

			InvocationExpression body = Expression.Invoke(actionExpr);

			return Expression.Lambda(eventInfo.EventHandlerType, body, eventParams).Compile();
		}
	}
}
