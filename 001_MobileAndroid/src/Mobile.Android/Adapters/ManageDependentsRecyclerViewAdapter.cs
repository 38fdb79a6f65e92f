/*
 * Shows patients in a RecyclerView, each row with a name, date of birth, relationship and a round
 * profile picture, and lets the user toggle patients in and out of a selected set. The selected
 * list is held by reference, so each toggle changes the caller's list in place. A tap first flips
 * the row's check mark inside ItemViewHolder. The adapter then adds that patient to the selected
 * list or removes it, and raises ItemClick with the whole list. On each bind the check mark is
 * derived again from list membership, so it stays in step with the list when holders are reused.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Android.Views;
using FFImageLoading;
using FFImageLoading.Views;
using Mobile.DOL.Common;
using FFImageLoading.Transformations;
using FFImageLoading.Cache;

namespace Mobile.Android.Adapters
{
    public class ManageDependentsRecyclerViewAdapter : RecyclerView.Adapter
    {
        Context _context;
        List<Patient> _patientList;
        List<Patient> _selectedPatients;

        public event EventHandler<List<Patient>> ItemClick;

        /// <summary>
        /// Both lists are kept by reference; selectedPatientList is the one that taps toggle.
        /// </summary>
        public ManageDependentsRecyclerViewAdapter(Context context, List<Patient> patientList, List<Patient> selectedPatientList) : base()
        {
            _context = context;
            _patientList = patientList;
            _selectedPatients = selectedPatientList;
        }

        /// <summary>
        /// Replaces both lists only; the caller issues a notify call so that rows bind against the
        /// new lists.
        /// </summary>
        public void SetItems(List<Patient> newDependents, List<Patient> newSelectedDependents)
        {
            _patientList = newDependents;
            _selectedPatients = newSelectedDependents;
        }

        public override int ItemCount
        {
            get { return _patientList.Count; }
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            Patient patient = _patientList[position];
            
            ItemViewHolder viewHolder = holder as ItemViewHolder;

            viewHolder._patient = patient;
            viewHolder._name.Text = patient.DisplayName;
            // Uses the current culture's short date pattern.
            viewHolder._dob.Text = String.Format("{0:d}", patient.DateOfBirth);
            viewHolder._relationship.Text = patient.Relationship;
            // With no picture URL, the image is loaded from the file "patient.png", cropped to a
            // circle and not cached, and the spinner's visibility is left as it was.
            if (String.IsNullOrEmpty(patient.ProfilePictureUrl))
            {
                ImageService.Instance.LoadFile("patient.png")
                    .Success(() => {})
                    .Transform(new CircleTransformation())
                    .DownSample(width: viewHolder._imgProfilePicture.Width)
                    .WithCache(CacheType.None)
                    .Into(viewHolder._imgProfilePicture);
            }
            else
            {
                this.LoadProfilePicture(patient.ProfilePictureUrl, viewHolder._spinner, viewHolder._imgProfilePicture);
            }
            // Membership is checked with Equals, so a patient counts as selected when any entry in
            // the selected list equals it.
            viewHolder._enabled.Visibility = _selectedPatients.Find(x => x.Equals(patient)) == null ? ViewStates.Invisible : ViewStates.Visible;

            viewHolder.SetupClickHandlers();

            // Removing before adding keeps one adapter handler per reused holder.
            viewHolder.ItemClick -= this.HandleItemClick;
            viewHolder.ItemClick += this.HandleItemClick;
        }

        void HandleItemClick(object sender, PatientClickEventArgs e)
        {
            // Toggles membership: a patient not found by Equals is added, and otherwise
            // List.Remove drops the first entry equal to it.
            if (_selectedPatients.Find(x => x.Equals(e.selectedPatient)) == null)
            {
                _selectedPatients.Add(e.selectedPatient);
            }
            else
            {
                _selectedPatients.Remove(e.selectedPatient);
            }

            if (ItemClick != null)
            {
                // Subscribers get the same list instance the adapter keeps, already updated by the
                // toggle.
                ItemClick(sender, _selectedPatients);
            }
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context)
                .Inflate(Resource.Layout.layout_manage_dependent, parent, false);

            return new ItemViewHolder(itemView);
        }

        /// <summary>
        /// Shows the spinner while the remote image loads and hides it on success; a URL that is
        /// only whitespace passes the bind check but gets no load here, and the spinner is hidden.
        /// </summary>
        void LoadProfilePicture(string url, ProgressBar spinner, ImageViewAsync imageProfilePicture)
        {
            if (!string.IsNullOrWhiteSpace(url))
            {
                spinner.Visibility = ViewStates.Visible;
                ImageService.Instance.LoadUrl(url)
                    .Success(() => {
                        spinner.Visibility = ViewStates.Invisible;
                    })
			        .Transform(new CircleTransformation())
			        .DownSample(width: imageProfilePicture.Width)
				    .WithCache(CacheType.None)
                    .Into(imageProfilePicture);
            }
            else
            {
                spinner.Visibility = ViewStates.Invisible;
            }
        }

        public class PatientClickEventArgs : EventArgs
        {
            public Patient selectedPatient;
            public bool selected;
        }

        internal class ItemViewHolder : RecyclerView.ViewHolder
        {
            public event EventHandler<PatientClickEventArgs> ItemClick;

            public ImageView _enabled { get; set; }
			public TextView _name { get; set; }
            public TextView _dob { get; set; }
            public TextView _relationship { get; set; }
			public Patient _patient { get; set; }
            public ImageViewAsync _imgProfilePicture { get; set; }
            public ProgressBar _spinner { get; set; }
			
            public ItemViewHolder(View itemView) : base(itemView)
            {
                // Locate and cache view references:
                _enabled = itemView.FindViewById<ImageView>(Resource.Id.enabled);
                _name = itemView.FindViewById<TextView>(Resource.Id.txtName);
                _dob = itemView.FindViewById<TextView>(Resource.Id.txtDOB);
                _relationship = itemView.FindViewById<TextView>(Resource.Id.txtRelationship);
                _imgProfilePicture = itemView.FindViewById<ImageViewAsync>(Resource.Id.imgProfilePicture);
                _spinner = itemView.FindViewById<ProgressBar>(Resource.Id.spinner);
			}

            public void SetupClickHandlers()
            {
                this.ItemView.Click -= this.HandleItemClick;
                this.ItemView.Click += this.HandleItemClick;
            }

            private void HandleItemClick(object sender, EventArgs e)
            {
                // Flips the mark at once for feedback; the adapter's toggle of the selected list
                // follows, and the next bind sets the mark again from that list.
                _enabled.Visibility = _enabled.Visibility == ViewStates.Invisible ? ViewStates.Visible : ViewStates.Invisible;
                if (ItemClick != null)
                {
                    ItemClick(sender, new PatientClickEventArgs
                        {
                            selectedPatient = _patient,
                            selected = _enabled.Visibility == ViewStates.Visible
                        });
                }
            }
        }
    }
}
