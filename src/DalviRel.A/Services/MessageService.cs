using DalviRel.I.Services.AppServices;
using MYLibrary.Extensions;
using MYLibrary.RX;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive;
using System.Windows;

namespace DalviRel.A.Services
{
    /// <summary>
    /// Use observer patten to accept all message that is produced by message source or publisher(message producer)
    /// <reamrk> 
    /// About observable notifier covarience reference:
    /// https://stackoverflow.com/questions/27589398/cast-observable-of-derived-to-observable-of-base-generic-class-type
    /// </remarks>
    /// </summary>
    public class MessageService : DisposableObject, IMessageService
    {
        private readonly Subject<Tuple<ulong, string, string, string, object>> _communication;
        private readonly ISubject<Unit> _ObsIdle;

        private readonly object _sync = new object();
        private readonly Queue<string> _waitingMessages = new Queue<string>();
        private Int64 _iCount = 0; 

        public MessageService()
        {
            var iCommunication = new Subject<Tuple<ulong, string, string, string, object>>();
            // The subject is typed as Subject so that OnNext can be called here, while subscribers
            // only ever see it as an IObservable.
            _communication = iCommunication.DisposeWith(this);

            var idle = new Subject<Unit>();
            _ObsIdle = idle.DisposeWith(this);
        }
        public void Communicate
        (
            //The time stamp for message which should be taken  
            ulong iTimeStamp,
            //The name string for message identity source
            string sSource,
            //The name string for message identity target
            string sTarget,
            //The name string for message identity operation
            string sOperation, 
            object oData)
        {
            // Subject.OnNext runs every subscriber synchronously on the calling thread before
            // returning, so subscribers that touch controls must marshal to the UI thread
            // themselves.
            this._communication.OnNext(Tuple.Create(iTimeStamp, sSource, sTarget, sOperation, oData));
        }

        public void Idle()
        {
            // Carries no payload; subscribers only learn that Idle was called, and they run on the
            // caller's thread.
            _ObsIdle.OnNext(Unit.Default);
        }

        /// <summary>
        /// Explicit interface member: the Communication stream is reachable only through an
        /// IMessageService reference, not through MessageService.
        /// </summary>
        IObservable<Tuple<ulong, string, string, string, object>> IMessageService.Communication
        {
            get { return _communication; }
        }

        public IObservable<Unit> ObsIdle
        {
            get { return _ObsIdle; }
        }
    }
}
