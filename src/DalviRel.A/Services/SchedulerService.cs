/*
 * Hands out Rx's shared NewThreadScheduler for work that needs a thread of its own.
 */
using DalviRel.I.Services.AppServices;
using System.Reactive.Concurrency;

namespace DalviRel.A.Services
{
    public class SchedulerService : ISchedulerService
    {
        public IScheduler NewThread => NewThreadScheduler.Default;
    }
}
