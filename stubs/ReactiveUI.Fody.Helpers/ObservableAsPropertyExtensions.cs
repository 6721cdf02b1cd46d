// Stand-in for ReactiveUI.Fody's helpers (the package is not served here). No weaver runs, so
// ToPropertyEx writes the compiler-generated backing field of the get-only property itself.
using System;
using System.Linq.Expressions;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reflection;

namespace ReactiveUI.Fody.Helpers
{
    /// <summary>
    /// Marks a get-only property that ToPropertyEx fills from an observable.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ObservableAsPropertyAttribute : Attribute
    {
    }

    public static class ObservableAsPropertyExtensions
    {
        /// <summary>
        /// Makes the property return each value of the observable, delivered on the scheduler when one
        /// is given, and raises PropertyChanged for it after the value is in place.
        /// </summary>
        public static ObservableAsPropertyHelper<TRet> ToPropertyEx<TObj, TRet>(this IObservable<TRet> item, TObj source,
            Expression<Func<TObj, TRet>> property, IScheduler scheduler = null) where TObj : ReactiveObject
        {
            var member = ((MemberExpression)property.Body).Member;
            // The field may sit in a base class, such as ViewModelBase, so it is taken from the
            // class that declares the property.
            var field = member.DeclaringType.GetField($"<{member.Name}>k__BackingField",
                BindingFlags.Instance | BindingFlags.NonPublic);
            return (scheduler == null ? item : item.ObserveOn(scheduler))
                .Do(value => field.SetValue(source, value))
                .ToProperty(source, member.Name);
        }
    }
}
