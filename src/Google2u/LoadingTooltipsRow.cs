using System;

namespace Google2u
{
    /// <summary>
    /// One tip of the loading screen.
    /// </summary>
    [Serializable]
    public class LoadingTooltipsRow : IGoogle2uRow
    {
        public string _GoogleFu_ID;
        public string _English;

        public LoadingTooltipsRow(string __GoogleFu_ID, string __English)
        {
            _GoogleFu_ID = __GoogleFu_ID;
            _English = __English.Trim();
        }
    }
}
