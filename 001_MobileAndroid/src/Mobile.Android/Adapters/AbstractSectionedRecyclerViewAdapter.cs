/*
 * Lets a RecyclerView show section headers and items from one flat list. The subclass's
 * IsSectionHeader decides the view type of each position. OnCreateViewHolder and OnBindViewHolder
 * then route to the section or item hooks by that answer. The list is only counted here;
 * subclasses read it by position when they bind.
 */
using System.Collections.Generic;
using Android.Views;
using AndroidX.RecyclerView.Widget;

namespace Mobile.Android.Adapters
{
    // RecyclerView adapter over one flat list of section headers and items; subclasses say which is which and bind each kind.
    public abstract class AbstractSectionedRecyclerViewAdapter<T> : RecyclerView.Adapter
    {
        public const int VIEW_TYPE_SECTION = 0;
        public const int VIEW_TYPE_ITEM = 1;

        protected List<T> mSectionItemList;

        protected AbstractSectionedRecyclerViewAdapter(List<T> sectionItemList)
        {
            // A null list becomes empty, so ItemCount is 0 instead of throwing.
            mSectionItemList = sectionItemList ?? new List<T>();
        }

        public abstract bool IsSectionHeader(int position);
        public abstract void OnBindSectionViewHolder(RecyclerView.ViewHolder viewHolder, int position);
        public abstract void OnBindItemViewHolder(RecyclerView.ViewHolder viewHolder, int position);
        public abstract RecyclerView.ViewHolder OnCreateSectionViewHolder(ViewGroup parent);
        public abstract RecyclerView.ViewHolder OnCreateItemViewHolder(ViewGroup parent);

        public override int ItemCount => mSectionItemList.Count;

        /// <summary>
        /// OnBindViewHolder asks IsSectionHeader again rather than reading the holder's type, so a
        /// position must give the same answer at creation and at binding. Otherwise a section
        /// holder would be bound as an item.
        /// </summary>
        public override int GetItemViewType(int position) => IsSectionHeader(position) ? VIEW_TYPE_SECTION : VIEW_TYPE_ITEM;

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            return viewType == VIEW_TYPE_SECTION ? OnCreateSectionViewHolder(parent) : OnCreateItemViewHolder(parent);
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            if (IsSectionHeader(position))
            {
                OnBindSectionViewHolder(holder, position);
            }
            else
            {
                OnBindItemViewHolder(holder, position);
            }
        }
    }
}
