/*
 * Shows the patients a user can pick in a RecyclerView, followed by extra choices: a "for self"
 * row when the user has no patient id and is not inactive, and always a final "add dependent" row.
 * The constructor builds that combined list. OnCreateViewHolder inflates a row and caches its
 * views in ItemViewHolder. OnBindViewHolder fills the row, starts the circular profile image load,
 * and wires taps so the adapter's ItemClick subscribers receive the bound Patient.
 */
using Android.App;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using FFImageLoading;
using FFImageLoading.Transformations;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;

namespace Mobile.Android.Adapters
{
    public class PatientAddRecyclerViewAdapter : RecyclerView.Adapter
    {
        private Activity _context;
        private List<Patient> _patients;

        public PatientAddRecyclerViewAdapter(Activity context, List<Patient> patientsList)
        {
            _context = context;
            _patients = patientsList;
            // Copies into a new list so the rows added below do not change the caller's list, and
            // a null patientsList makes AddRange throw. With two patients, the result is those
            // two, then the optional self row, then the add-dependent row, giving three or four
            // rows.
            _patients = new List<Patient>();
            _patients.AddRange(patientsList);
            if (User.Instance.PatientIdEncrypted == null && !User.Instance.IsSelfInactive())
            {
                //add self as an option after the existing patients
                _patients.Add(new Patient
                {
                    PatientIdEncrypted = null,
                    FirstName = _context.GetString(Resource.String.for_self),
                    Relationship = "SELF"
                });
            }

            //add add dependent at the last
            _patients.Add(new Patient
            {
                PatientIdEncrypted = null,
                FirstName = _context.GetString(Resource.String.add_dependent)
            });
        }

        public override int ItemCount { get { return _patients.Count; } }

        public event EventHandler<Patient> ItemClick;

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var item = _patients[position];
            var vh = holder as ItemViewHolder;
            vh._patient = item;

            vh._name.Text = item.DisplayName;
            // Rows without an encrypted patient id, which include both added rows, show only the
            // name. The image frame is Invisible rather than Gone so it keeps its space.
            if(item.PatientIdEncrypted == null)
            {
                vh._dob.Visibility = ViewStates.Gone;
                vh._relationship.Visibility = ViewStates.Gone;
                vh._imageLayout.Visibility = ViewStates.Invisible;
            }
            else
            {
                vh._dob.Visibility = ViewStates.Visible;
                vh._relationship.Visibility = ViewStates.Visible;
                vh._imageLayout.Visibility = ViewStates.Visible;
                // Formats with the short date pattern of the current culture.
                vh._dob.Text = string.Format("{0:d}", item.DateOfBirth);
                vh._relationship.Text = item.Relationship;

                // A missing picture URL falls back to the bundled patient.png, cropped to a circle
                // and downsampled to the image view's width, the same as a downloaded picture.
                if (string.IsNullOrEmpty(item.ProfilePictureUrl))
                {
                    FFImageLoading.ImageService.Instance.LoadFile("patient.png")
                    .Success(() =>
                    {
                    })
                    .Transform(new CircleTransformation())
                    .DownSample(vh._imgProfilePicture.Width)
                    .WithCache(FFImageLoading.Cache.CacheType.Memory)
                    .Into(vh._imgProfilePicture);
                }
                else
                {
                    LoadProfilePicture(item.ProfilePictureUrl, vh._spinner, vh._imgProfilePicture);
                }
            }
            vh.SetupClickHandlers();
            // Removing before adding keeps a single copy of the adapter's current subscribers on a
            // holder that is bound again after recycling.
            vh.ItemClick -= this.ItemClick;
            vh.ItemClick += this.ItemClick;
        }

        /// <summary>
        /// Shows the spinner while the image downloads and posts the hide to the UI thread through
        /// RunOnUiThread from the success callback. A whitespace-only URL such as "  " passes the
        /// IsNullOrEmpty check in OnBindViewHolder but lands in the else branch here, so the
        /// spinner is hidden and no image is loaded.
        /// </summary>
        private void LoadProfilePicture(string url, ProgressBar spinner, FFImageLoading.Views.ImageViewAsync imageProfilePicture)
        {
            if (!string.IsNullOrWhiteSpace(url))
            {
                //while the image is loading, will show the progress bar
                spinner.Visibility = ViewStates.Visible;
                FFImageLoading.ImageService.Instance.LoadUrl(url)
                .Success(() =>
                {
                    _context.RunOnUiThread(() =>
                    {
                        spinner.Visibility = ViewStates.Invisible;
                    });
                })
                .Transform(new CircleTransformation())
                .DownSample(imageProfilePicture.Width)
                .WithCache(FFImageLoading.Cache.CacheType.Memory)
                .Into(imageProfilePicture);
            }
            else
            {
                //no profileImage was defined, hide the spinner
                spinner.Visibility = ViewStates.Invisible;
            }
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).
                    Inflate(Resource.Layout.item_recyclerview_patient_add, parent, false);
            return new ItemViewHolder(itemView);
        }

        internal class ItemViewHolder : RecyclerView.ViewHolder
        {
            public Patient _patient;
            public TextView _name { get; set; }
            public TextView _dob { get; set; }
            public TextView _relationship { get; set; }
            public FrameLayout _imageLayout { get; set; }
            public FFImageLoading.Views.ImageViewAsync _imgProfilePicture { get; set; }

            public ProgressBar _spinner { get; set; }

            public ItemViewHolder(View itemView) : base(itemView)
            {
                _name = itemView.FindViewById<TextView>(Resource.Id.lblName);
                _dob = itemView.FindViewById<TextView>(Resource.Id.lblDOB);
                _relationship = itemView.FindViewById<TextView>(Resource.Id.lblRelationship);
                _imageLayout = itemView.FindViewById<FrameLayout>(Resource.Id.frameLayout);
                _imgProfilePicture = itemView.FindViewById<FFImageLoading.Views.ImageViewAsync>(Resource.Id.imageProfilePicture);

                _spinner = itemView.FindViewById<ProgressBar>(Resource.Id.progressBar1);
            }

            public event EventHandler<Patient> ItemClick;

            /// <summary>
            /// Detaching and then attaching means repeated binds leave exactly one Click handler on
            /// the row view.
            /// </summary>
            public void SetupClickHandlers()
            {
                ItemView.Click -= HandleItemClick;
                ItemView.Click += HandleItemClick;
            }

            /// <summary>
            /// Sends the patient stored by the latest bind, so a recycled row reports the patient
            /// it currently shows.
            /// </summary>
            private void HandleItemClick(object sender, EventArgs e)
            {
                ItemClick?.Invoke(sender, _patient);
            }

        }
    }
}
