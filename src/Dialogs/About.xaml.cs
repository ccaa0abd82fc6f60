using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace WelmeTia.Dialogs
{
	/// <summary>
	/// Interaction logic for About.xaml
	/// </summary>
	public partial class About : Window
	{
		public About()
		{
			InitializeComponent();

			// GetExecutingAssembly returns the assembly that holds this class, so every value
			// shown is this application's own.
			Assembly asm = Assembly.GetExecutingAssembly();
			AssemblyTitleAttribute assemblyTitleAttribute = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(asm, typeof(AssemblyTitleAttribute));
			AssemblyProductAttribute assemblyProductAttribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(asm, typeof(AssemblyProductAttribute));
			AssemblyCopyrightAttribute assemblyCopyrightAttribute = (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(asm, typeof(AssemblyCopyrightAttribute));

			System.Version appVer = asm.GetName().Version;
			Title = string.Format("About {0}", assemblyTitleAttribute.Title);

			lblProductName.Content = assemblyProductAttribute.Product;
			lblVersion.Content = string.Format("Version {0}", appVer.ToString());
			lblCopyright.Content = assemblyCopyrightAttribute.Copyright.ToString();
		}

		private void MovePanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			DragMove();
		}

		private void cmdClose_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
