using System.Diagnostics.CodeAnalysis;

using Android.Runtime;

namespace WelnoZa
{
	/// <summary>
	/// Class containing all compiled mappings for resources defined in code.
	/// </summary>
	public class Resource : global::_Microsoft.Android.Resource.Designer.ResourceConstant
	{
	}
}
