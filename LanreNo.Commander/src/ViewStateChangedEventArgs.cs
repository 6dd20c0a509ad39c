/*
 * Carries the view whose state changed along with its old and new state, held as untyped objects.
 */
using System;
using LanreNo.Commander.Views;

namespace LanreNo.Commander
{
    internal sealed class ViewStateChangedEventArgs : EventArgs
    {
        public CommanderView View
        {
            get;
            set;
        }

        public object OldState
        {
            get;
            set;
        }

        public object NewState
        {
            get;
            set;
        }
    }
}
