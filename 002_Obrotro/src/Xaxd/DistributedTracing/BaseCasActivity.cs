namespace Obrotro.Xaxd.DistributedTracing
{
    /// <summary>
    /// Describes one CAS event: where it comes from and goes to, and the codes and messages of its
    /// start and end. T is the deriving class.
    /// </summary>
    public abstract class BaseCasActivity<T> where T : BaseCasActivity<T>
    {
        public abstract CasComponent Component { get; }
        public abstract CasComponent DestinationComponent { get; }
        public abstract string EventType { get; }
        public abstract string EventStartCode { get; }
        public abstract string EventStartMessage { get; }
        public abstract string EventEndCode { get; }
        public abstract string EventEndMessage { get; }

        /// <summary>Whether the event is only sent when verbose CAS events are wanted.</summary>
        public virtual bool Verbose => false;
    }

    /// <summary>
    /// The code and message of a failure of a CAS event.
    /// </summary>
    public abstract class BaseCasActivityError<T> where T : BaseCasActivityError<T>
    {
        public abstract string EventErrorCode { get; }
        public abstract string EventErrorMessage { get; }
    }
}
