/*
 * Holds a filter text, extra terms and an enabled flag. NonBlankTerms yields the text first, then
 * each term in list order, skipping any that are null, empty or whitespace-only.
 */
using System.Collections.Generic;

namespace ElementPlacement
{
    public sealed class NameFilter
    {
        public string Text { get; set; }
        public List<string> Terms { get; set; }
        public bool Enabled { get; set; }

        /// <summary>
        /// New filters start enabled with an empty term list, so NonBlankTerms can loop over Terms
        /// straight away.
        /// </summary>
        public NameFilter()
        {
            Terms = new List<string>();
            Enabled = true;
        }

        /// <summary>
        /// The filter text (if any) followed by every non-blank term.
        /// </summary>
        public IEnumerable<string> NonBlankTerms()
        {
            if (!string.IsNullOrWhiteSpace(Text))
                yield return Text;

            foreach (string term in Terms)
            {
                if (!string.IsNullOrWhiteSpace(term))
                    yield return term;
            }
        }
    }
}
