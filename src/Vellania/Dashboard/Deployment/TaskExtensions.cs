/*
 * OnException runs an action once a task faults and returns the same task for chaining; the
 * continuation is not awaited.
 */
using System;
using System.Threading.Tasks;

namespace Vellania.Dashboard.Deployment
{
    public static class TaskExtensions
    {
        public static Task OnException(this Task @this, Action action)
        {
            @this.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    action.Invoke();
                }
            });

            return @this;
        }
    }
}
