/*
 * Shows a provider's name, biography and round photo in a fragment. The data comes from a Provider
 * or Doctor passed to a constructor; when neither was given, OnResume fetches the doctor on call
 * asynchronously and fills the views once it arrives. OnCreateView must run before OnResume,
 * because InitializeDoctor writes to the views that OnCreateView looks up. A progress bar stays
 * visible until the photo loads or there is no photo to load.
 */
namespace Mobile.Android
{
	using System;

	using global::Android.OS;
	using global::Android.Views;
	using global::Android.Widget;

	using AndroidX.Fragment.App;

	using Mobile.BLL.Common.BusinessObjects;
	using Mobile.DOL.Common;
	using Mobile.Util.Common;
	using Mobile.Util.Common.Logging;

	using FFImageLoading.Views;

	public class ProviderBioFragment : Fragment
	{
		Doctor _doctor;
		TextView _docName;
		TextView _docBio;
        ImageViewAsync _imgDoctorPhoto;
		ProgressBar _progressBar;
		private Provider _provider;
		/// <summary>
		/// When Android recreates the fragment through this constructor, both _doctor and _provider
		/// are null, so OnResume loads the doctor on call.
		/// </summary>
		public ProviderBioFragment()
		{
		}

		public ProviderBioFragment(Doctor doctor = null)
		{
			_doctor = doctor;
		}

		public ProviderBioFragment(Provider provider)
		{
			_provider = provider;
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// Use this to return your custom view for this Fragment
			var view = inflater.Inflate(Resource.Layout.ProviderBioFragment, container, false);

			_docName = view.FindViewById<TextView>(Resource.Id.bffTv_docName);
			_docBio = view.FindViewById<TextView>(Resource.Id.bffTv_docBio);
			_imgDoctorPhoto = view.FindViewById<ImageViewAsync>(Resource.Id.ubcIvCircle_img);
			_progressBar = view.FindViewById<ProgressBar>(Resource.Id.ubcPb);

			return view;
		}

		public override void OnResume()
		{
			base.OnResume();


			if (_doctor == null && _provider == null)
			{
				LoadDoctorOnCall();
			}
			else
			{
				InitializeDoctor();
			}
		}

		private void InitializeDoctor()
		{
            string imageToLoadUrl;

			if (_provider != null)
			{
				// you have a provider, go ahead and use it
				_docName.Text = _provider.DisplayNameLong;
				_docBio.Text = _provider.Biography;
				imageToLoadUrl = _provider.ProfilePictureUrl;
                }
			else
			{
				// as before, get the data from the doctor
				_docName.Text = _doctor.DisplayNameLong;
				_docBio.Text = _doctor.Description;
				imageToLoadUrl = _doctor.PictureUrl;
                }


			if ( !String.IsNullOrWhiteSpace ( imageToLoadUrl ) )
			{
				// The photo is cropped to a circle, downsampled to the image view's current width
				// and cached in memory only. The progress bar is hidden on the UI thread only when
				// loading succeeds, so it stays visible if loading fails.
				FFImageLoading.ImageService.Instance.LoadUrl ( imageToLoadUrl )
					.Success( () => Activity.RunOnUiThread(() =>
					{
						_progressBar.Visibility = ViewStates.Invisible;
					}))
					.Transform ( new FFImageLoading.Transformations.CircleTransformation() )
					.DownSample ( _imgDoctorPhoto.Width)
					.WithCache ( FFImageLoading.Cache.CacheType.Memory )
					.Into ( _imgDoctorPhoto );
			}
			else
			{
				_progressBar.Visibility = ViewStates.Invisible;
			}
		}

		private void LoadDoctorOnCall()
		{
			Logger.Instance.Info("Inside LoadDoctorOnCall...");

			Activity.RunOnUiThread(async () =>
			{
				Logger.Instance.Info("Calling GetDoctorOnCall...");

				this._doctor = await Visit.GetDoctorOnCall();

				// If no doctor comes back, the views stay empty and the progress bar keeps
				// showing. The next OnResume tries again, because _doctor is still null.
				if (_doctor != null)
				{
					InitializeDoctor();
				}
			});
		}
	}
}
