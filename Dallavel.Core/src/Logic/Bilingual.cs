namespace Dallavel.Core.Logic
{
    /// <summary>
    /// The shared language setting. Strings that live in the view model
    /// (guides, help text, download/error/status messages) check this
    /// to pick between their Chinese and English text.
    /// </summary>
    public static class Bilingual
    {
        /// <summary>
        /// Volatile, so a switch made on one thread is seen by readers on other threads without a
        /// lock.
        /// </summary>
        private static volatile bool _english;

        public static bool English
        {
            get => _english;
            set => _english = value;
        }

        /// <summary>
        /// Chinese is the default whenever English is off.
        /// </summary>
        public static string Pick(string zh, string en) => _english ? en : zh;
    }
}
