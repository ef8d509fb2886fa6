using System.Windows.Forms;

namespace SolutionsFrameworkService.HPDIA.Utils
{
    internal enum Windows7TaskbarState
    {
        NoProgress,
        Indeterminate,
        Normal,
        Error,
        Paused
    }

    /// <summary>
    /// Taskbar button progress. There is no taskbar progress to set under Mono, so the state and
    /// value are only kept; the window's own rows show the progress.
    /// </summary>
    internal static class Windows7TaskbarExtension
    {
        public static Windows7TaskbarState State;
        public static int Value;

        public static void SetProgressState(Form form, Windows7TaskbarState state)
        {
            State = state;
        }

        public static void SetProgressValue(Form form, int value, int maximum)
        {
            Value = maximum > 0 ? value * 100 / maximum : 0;
        }
    }
}
