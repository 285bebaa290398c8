namespace Melretro.SQLsafe.Shared {
	using System.CodeDom.Compiler;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Globalization;
	using System.Resources;
	
	
	[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
	[DebuggerNonUserCode()]
	public class SharedResources {
		
		private static ResourceManager resourceMan;
		
		private static CultureInfo resourceCulture;
		
		internal SharedResources() {
		}
		
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public static ResourceManager ResourceManager {
			get {
				if (object.ReferenceEquals(resourceMan, null)) {
					ResourceManager temp = new ResourceManager("Melretro.SQLsafe.Shared.SharedResources", typeof(SharedResources).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}
		
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public static CultureInfo Culture {
			get {
				return resourceCulture;
			}
			set {
				resourceCulture = value;
			}
		}
		
		public static string AWS_S3_Regions {
			get {
				return ResourceManager.GetString("AWS_S3_Regions", resourceCulture);
			}
		}
		
		public static string Error_NonSupportedFipsEnvironment {
			get {
				return ResourceManager.GetString("Error_NonSupportedFipsEnvironment", resourceCulture);
			}
		}
		
		public static string Info_ServiceConfigChanged_3 {
			get {
				return ResourceManager.GetString("Info_ServiceConfigChanged_3", resourceCulture);
			}
		}
		
		public static string RepositoryVersionString {
			get {
				return ResourceManager.GetString("RepositoryVersionString", resourceCulture);
			}
		}
		
		public static string Tsql_GetRepositoryVersion {
			get {
				return ResourceManager.GetString("Tsql_GetRepositoryVersion", resourceCulture);
			}
		}
	}
}
