#pragma warning disable 1591

namespace Ixreza.Droid {
	
	
	/// <summary>
	/// Class containing all compile time constants and variables found in resource files included with your project.
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.0.99")]
	public partial class Resource {
		
		public partial class Drawable {
			
			public const int edittext = 2131165290;
			
			public const int logo_notification = 2131165291;
		}
		
		public partial class Layout {
			
			public const int Tabbar = 2131427420;
			
			public const int Toolbar = 2131427421;
		}
		
		public partial class Style {
			
			static Style() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
	}
}
#pragma warning restore 1591
