/*
 * Reads the descriptive metadata and version numbers of one assembly. Each string property reads
 * its assembly attribute on first use and caches the result in a private field; a missing or empty
 * value is looked up again on every call. The four version parts come from the file version of the
 * assembly's file on disk, while AssemblyVersion reports the assembly's own version, so the two
 * can differ. The static CheckVersion compares any two IProductVesion values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Welrovan.Environment
{
	[Serializable]
	public sealed class ProductInfo : IProductVesion
	{
		string asmTitle = string.Empty;
		string asmVersion = string.Empty;
		string asmDescription = string.Empty;
		string asmProduct = string.Empty;
		string asmCompany = string.Empty;
		string asmCopyright = string.Empty;
			
		public Assembly CurrentAssembly { get; private set; }
		public FileVersionInfo AssemblyVersionInfo { get; private set; }
				
		public string AssemblyTitle
		{
			get
			{
				if (string.IsNullOrEmpty(asmTitle) == true)
				{
					AssemblyTitleAttribute assemblyTitlt = GetAsmAttributes<AssemblyTitleAttribute>();
					// With no title attribute, or an empty one, the title falls back to the file
					// name from CodeBase without its extension.
					if(assemblyTitlt != null && assemblyTitlt.Title != "")   
						asmTitle = assemblyTitlt.Title;
					else
					{
						asmTitle = Path.GetFileNameWithoutExtension(CurrentAssembly.CodeBase);
					}
				}
				return asmTitle;
			}
		}

		public string AssemblyVersion
		{
			get
			{
				if (string.IsNullOrEmpty(asmVersion) == true)
				{
					asmVersion = CurrentAssembly.GetName().Version.ToString();
				}
				return asmVersion;
			}
		}

		public  string AssemblyDescription 
		{
			get
			{
				if (string.IsNullOrEmpty( asmDescription ) == true)
				{
					AssemblyDescriptionAttribute assemblyDesc = GetAsmAttributes<AssemblyDescriptionAttribute>();
					if (assemblyDesc != null)
						asmDescription = assemblyDesc.Description;
				}
				return asmDescription;
			}
		}

		public string AssemblyProduct
		{
			get
			{
				if (string.IsNullOrEmpty(asmProduct) == true)
				{
					AssemblyProductAttribute assemblyProduct = GetAsmAttributes<AssemblyProductAttribute>();
					if (assemblyProduct != null)
						asmProduct = assemblyProduct.Product;
				}
				return asmProduct;
			}
		}

		public string AssemblyCopyright
		{
			get
			{
				if (string.IsNullOrEmpty(asmCopyright) == true)
				{
					AssemblyCopyrightAttribute assemblyCopyright = GetAsmAttributes<AssemblyCopyrightAttribute>();
					if (assemblyCopyright != null)
						asmCopyright = assemblyCopyright.Copyright;
				}
				return asmCopyright;
			}
		}

		public string AssemblyCompany
		{
			get
			{
				if (string.IsNullOrEmpty(asmCompany) == true)
				{
					AssemblyCompanyAttribute assemblyCompany = GetAsmAttributes<AssemblyCompanyAttribute>();
					if (assemblyCompany != null)
						asmCompany = assemblyCompany.Company;
				}
				return asmCompany;
			}
		}
		
		
        public int Major { get { return AssemblyVersionInfo.FileMajorPart; } }
        public int Minor { get { return AssemblyVersionInfo.FileMinorPart; } }
        public int Build { get { return AssemblyVersionInfo.FileBuildPart; } }
        public int Revision { get { return AssemblyVersionInfo.FilePrivatePart; } }
        public Version Version { get { return new Version(this.Major, this.Minor, this.Build, this.Revision); } }
		
		
		public ProductInfo (Assembly asm)
		{
			CurrentAssembly = asm;
			// The file version is read once here, and the version properties use this snapshot.
			AssemblyVersionInfo = FileVersionInfo.GetVersionInfo(CurrentAssembly.Location);
		}
				
		/// <summary>
		/// Returns the first attribute of type T declared directly on the assembly, or default(T)
		/// when there is none.
		/// </summary>
		T GetAsmAttributes<T>()
		{
			T t = default(T);
			
			object[] value = CurrentAssembly.GetCustomAttributes(typeof(T), false);
			
			if (value.Length > 0)
			{
				t = (T)value[0];
			}
			
			return t;
		}
		
		
		// STATIC
		
		public static bool CheckVersion(IProductVesion currentv, IProductVesion newv )
		{
			if (currentv.Major != newv.Major)
				return currentv.Major < newv.Major;
			
			if (currentv.Minor != newv.Minor )
				return currentv.Minor < newv.Minor;
			
			if (currentv.Build != newv.Build)
				return currentv.Build < newv.Build;
			
			return currentv.Revision < newv.Revision;
		}
		
	}
}
