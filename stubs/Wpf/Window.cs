// Stand-in for WPF's Window and Dispatcher (not WPF): the tray keeps a hidden Window only as a
// helper that runs actions on the UI thread. The Dispatcher posts to the synchronization context
// of the thread that made the window (the WinForms message loop), or runs the action in place
// when there is none.
using System.Threading;

namespace System.Windows
{
    public class Window
    {
        public Window()
        {
            Dispatcher = new Threading.Dispatcher(SynchronizationContext.Current);
        }

        public Threading.Dispatcher Dispatcher { get; }

        public bool IsVisible { get; private set; }

        public void Hide()
        {
            IsVisible = false;
        }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly SynchronizationContext _context;
        private readonly Thread _thread = Thread.CurrentThread;

        internal Dispatcher(SynchronizationContext context)
        {
            _context = context;
        }

        public void Invoke(Action callback)
        {
            if (_context == null || Thread.CurrentThread == _thread)
            {
                callback();
            }
            else
            {
                _context.Send(o => callback(), null);
            }
        }
    }
}
