// Stand-in for Android.Resource, the ids of the system's own drawables and strings, as far as the
// project uses them (values as in the Android SDK).
namespace Android
{
	public sealed class Resource
	{
		public sealed class Drawable
		{
			public const int IcDialogAlert = 0x01080027;
			public const int IcDialogInfo = 0x0108009b;
		}

		public sealed class String
		{
			public const int Cancel = 0x01040000;
			public const int Ok = 0x0104000a;
		}
	}
}
