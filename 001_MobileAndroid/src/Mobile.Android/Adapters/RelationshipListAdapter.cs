using System;
using System.Collections.Generic;
using Android.Content;
using Mobile.Android.Adapters;
using Mobile.DOL.Common;

namespace Mobile.Android
{
    // Relationship spinner: position 0 is the "select a relationship" row, then the relationship types.
    // For a user who is already a patient on the account, "Self" is left out (they can't be added again).
    public class RelationshipListAdapter : TextItemAdapter<Relationship>
    {
        public const string SELF = "Self";

        public RelationshipListAdapter(Context context, List<Relationship> items, bool isPrimaryUser)
            : base(context, Build(items, isPrimaryUser), true) { }

        private static List<Relationship> Build(List<Relationship> items, bool isPrimaryUser)
        {
            var all = new List<Relationship> { new Relationship { RelationshipTypeId = 0, RelationshipType = string.Empty } };
            if (items != null)
            {
                all.AddRange(isPrimaryUser ? items.FindAll(r => !string.Equals(r.RelationshipType, SELF, StringComparison.OrdinalIgnoreCase)) : items);
            }
            return all;
        }

        public override long GetItemId(int position) => _items[position].RelationshipTypeId;

        protected override string GetText(Relationship item) => item.RelationshipType;

        protected override string Hint => _context.GetString(Resource.String.infra_select_relationship);
    }
}
