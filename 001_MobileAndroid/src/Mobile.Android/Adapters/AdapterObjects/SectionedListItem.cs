/*
 * Models the rows of a sectioned list, where each row is either a header holding text or an item
 * holding one patient visit.
 */
using Mobile.DOL.Common;

namespace Mobile.Android.Adapters.AdapterObjects
{
    public abstract class AbstractSectionedListItem
    {
        /// <summary>
        /// Fixed per subclass: true for headers and false for visit rows, so callers can tell the
        /// two row kinds apart without checking the type.
        /// </summary>
        public abstract bool IsSection { get; }
    }
    
    public class VisitListItem : AbstractSectionedListItem
    {
        public PatientVisit Visit { get; }
        public override bool IsSection { get { return false; } }

        public VisitListItem(PatientVisit visit)
        {
            Visit = visit;
        }
    }

    public class SectionedListItemHeader : AbstractSectionedListItem
    {
        public string HeaderText { get; }
        public override bool IsSection { get { return true; } }

        public SectionedListItemHeader(string headerText)
        {
            HeaderText = headerText;
        }
    }
}
