/*
 * Base for undoable actions that stamps each one with its creation time in UTC and converts that
 * time to local on every read; confirmation before undo or redo stays off unless a subclass
 * overrides it.
 */
using System;
using System.Threading.Tasks;
using XR.MultiUserClient;

namespace XR.UndoRedo
{
    public abstract class BaseUndoAction : IUndoAction
    {
        private readonly DateTime _timestampUTC;
        public abstract string ShortDescription { get; }
        public abstract string DetailText { get; }
        public abstract Task Redo();
        public abstract Task Undo();

        protected BaseUndoAction()
        {
            _timestampUTC = DateTime.UtcNow;
        }

        public DateTime TimestampUTC => _timestampUTC;
        public DateTime TimestampLocal => _timestampUTC.ToLocalTime();

        public virtual bool IsConfirmationRequired => false;
    }
}
