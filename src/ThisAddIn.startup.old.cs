using System;
using System.Collections.Generic;
using IO = System.IO;
using System.Windows.Forms;
using System.Reflection;

using Outlook = Microsoft.Office.Interop.Outlook;
using Office = Microsoft.Office.Core;

namespace outlook_dav
{
	[Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObjectAttribute(0)]
	[System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
	public sealed partial class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
	{
	
		
		public static void check_timezone(ref string s)
		{
			int ofs = s.IndexOf("BEGIN:VTIMEZONE");
			int ofe = s.IndexOf("END:VTIMEZONE");
			if (ofs == -1 || ofe == -1)
			{
				return;
			}

			ofs += 15;
			string tz = s.Substring(ofs, ofe - ofs);
			string tz_org = tz;

			tz = new System.Text.RegularExpressions.Regex("DTSTART:1601", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Replace(tz, "DTSTART:1970");
			tz = new System.Text.RegularExpressions.Regex("DTEND:1601", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Replace(tz, "DTEND:1970");

			if (tz != tz_org)
			{
				s = s.Substring(0, ofs) + tz + s.Substring(ofe);
			}
		}

		public static void test_check_timezone()
		{
			string src = "BEGIN:VCALENDAR\nBEGIN:VTIMEZONE\nTZID:W. Europe Standard Time\nBEGIN:STANDARD\nDTSTART:16011028T030000\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=10\nTZOFFSETFROM:+0200\nTZOFFSETTO:+0100\nEND:STANDARD\nBEGIN:DAYLIGHT\nDTSTART:16010325T020000\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=3\nTZOFFSETFROM:+0100\nTZOFFSETTO:+0200\nEND:DAYLIGHT\nEND:VTIMEZONE\nBEGIN:VEVENT\nDTEND;TZID=\"W. Europe Standard Time\":20140918T083000\nDTSTART;TZID=\"W. Europe Standard Time\":20140918T080000\nLAST-MODIFIED:20140915T135623Z\nUID:040000008200E00074C5B7101A82E00800000000A0F01799FDD0CF01000000000000000\nEND:VEVENT\nEND:VCALENDAR\n";
			string dest = "BEGIN:VCALENDAR\nBEGIN:VTIMEZONE\nTZID:W. Europe Standard Time\nBEGIN:STANDARD\nDTSTART:19701028T030000\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=10\nTZOFFSETFROM:+0200\nTZOFFSETTO:+0100\nEND:STANDARD\nBEGIN:DAYLIGHT\nDTSTART:19700325T020000\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=3\nTZOFFSETFROM:+0100\nTZOFFSETTO:+0200\nEND:DAYLIGHT\nEND:VTIMEZONE\nBEGIN:VEVENT\nDTEND;TZID=\"W. Europe Standard Time\":20140918T083000\nDTSTART;TZID=\"W. Europe Standard Time\":20140918T080000\nLAST-MODIFIED:20140915T135623Z\nUID:040000008200E00074C5B7101A82E00800000000A0F01799FDD0CF01000000000000000\nEND:VEVENT\nEND:VCALENDAR\n";
			check_timezone(ref src);
			if (src != dest)
			{
				MessageBox.Show("test_check_timezone test 1 failed", "pelbeFen Outlook DAV");
			}
		}

		public static void check_vcard(ref string s)
		{
			// replace version 2.1 with 3.0
			s = new System.Text.RegularExpressions.Regex(@"(\r\n|\n|\r)" + "VERSION:2.1" + @"(\r\n|\n|\r)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Replace(s, @"$1" + "VERSION:3.0" + @"$2");
			
			// parse the email address, see RFC 2425
			System.Text.RegularExpressions.Match rm = System.Text.RegularExpressions.Regex.Match(s, @"(\r\n|\n|\r)" + "EMAIL;");
			if (!rm.Success)
			{
				return;
			}
			int pos_ins_beg = s.IndexOf(";", rm.Index) + 1;
			int pos_ins_end = s.IndexOf(":", pos_ins_beg);
			string add_params = s.Substring(pos_ins_beg, pos_ins_end - pos_ins_beg);
			if (add_params.IndexOf("type=", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return;		// already good
			}
			
			string[] parts = add_params.Split(new char[] { ';' });

			add_params = "TYPE=" + string.Join(",", parts);

			s = s.Substring(0, pos_ins_beg) + add_params + s.Substring(pos_ins_end);
		}

		public static void test_check_vcard()
		{
			string src = "BEGIN:VCARD\nUID:/carddav/v1/principals/someone@mail.example/lists/default/06720298-6b32-451b-abd6-04d9ecc8aa7b.vcf\nVERSION:2.1\nN;LANGUAGE=de:Doe;John\nFN:John Doe\nX-MS-OL-DEFAULT-POSTAL-ADDRESS:0\nEMAIL;PREF;INTERNET:john@local.example\nREV:20141121T150743Z\nEND:VCARD\n";
			string dest = "BEGIN:VCARD\nUID:/carddav/v1/principals/someone@mail.example/lists/default/06720298-6b32-451b-abd6-04d9ecc8aa7b.vcf\nVERSION:3.0\nN;LANGUAGE=de:Doe;John\nFN:John Doe\nX-MS-OL-DEFAULT-POSTAL-ADDRESS:0\nEMAIL;TYPE=PREF,INTERNET:john@local.example\nREV:20141121T150743Z\nEND:VCARD\n";
			check_vcard(ref src);
			if (src != dest)
			{
				MessageBox.Show("test_check_contact_email test 1 failed", "pelbeFen Outlook DAV");
			}
		}

		static bool find_component(string s, string name, int ofs, ref int pos, ref int len)
		{
			System.Text.RegularExpressions.Regex rb = new System.Text.RegularExpressions.Regex(@"(\r\n|\n|\r)" + "BEGIN:" + @"\s*" + name + @"\s*" + @"(\r\n|\n|\r)");
			System.Text.RegularExpressions.Match mb = rb.Match(s, ofs);
			if (!mb.Success)
			{
				return false;
			}

			int ofs2 = mb.Index + mb.Length;
			while (ofs2 > 0 && (s[ofs2 - 1] == '\r' || s[ofs2 - 1] == '\n'))
			{
				ofs2--;
			}

			System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(@"(\r\n|\n|\r)" + "END:" + @"\s*" + name + @"\s*" + @"(\r\n|\n|\r)");
			System.Text.RegularExpressions.Match me = re.Match(s, ofs2);
			if (!me.Success)
			{
				return false;
			}

			int ofs3 = me.Index + me.Length;
			while (ofs3 > 0 && (s[ofs3 - 1] == '\r' || s[ofs3 - 1] == '\n'))
			{
				ofs3--;
			}

			pos = mb.Index;
			len = ofs3 - pos;
			return true;
		}

		void get_context()
		{
			System.Windows.Forms.Application.DoEvents();		// needed to acquire current context
			current_context = System.Threading.SynchronizationContext.Current;
			if (current_context != null)
			{
				lgr.log("context acquired");
			}
		}

		string GetRunningVersion()
		{
			try
			{
				return System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
			}
			catch
			{
				return "v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
			}
		}

		private void cleanup_backup()
		{
			foreach (string file in IO.Directory.GetFiles(get_appdata_path() + "backup"))
			{
				IO.FileInfo fi = new IO.FileInfo(file);
				if (fi.LastAccessTime < DateTime.Now.AddMonths(-6))		// erase if not accessed in the last 6 months
				{
					try { fi.Delete(); } catch { }	// a locked or read-only file stays for the next start
				}
			}
		}

		private bool remote_certificate_validation_callback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			return true;
		}

		void search_folders(Outlook._Folders folders)
		{
			for (Outlook.Folder folder = folders.GetFirst() as Outlook.Folder;
					folder != null;
					folder = folders.GetNext() as Outlook.Folder)
			{
				if (folder.DefaultItemType == Outlook.OlItemType.olAppointmentItem)		//calendar or calendar subfolder
				{
					lgr.log("DAV folder: " + folder.Name + " (calendar/" + folder.Items.Count + "), " + folder.FolderPath + " (" + folder.EntryID + ")");
					if (IO.File.Exists(Ribbon2.get_config_filename(folder)))
					{
						dav_folder<Outlook.AppointmentItem> df = new dav_folder<Outlook.AppointmentItem>(folder, lgr, this, current_context, null);
						a_folders.Add(df);
					}
				}
				else if (folder.DefaultItemType == Outlook.OlItemType.olTaskItem)		//tasks or task subfolder
				{
					lgr.log("DAV folder: " + folder.Name + " (tasks/" + folder.Items.Count + "), " + folder.FolderPath + " (" + folder.EntryID + ")");
					if (IO.File.Exists(Ribbon2.get_config_filename(folder)))
					{
						dav_folder<Outlook.TaskItem> df = new dav_folder<Outlook.TaskItem>(folder, lgr, this, current_context, null);
						t_folders.Add(df);
					}
				}
				else if (folder.DefaultItemType == Outlook.OlItemType.olContactItem)		//contacts or contact subfolder
				{
					lgr.log("DAV folder: " + folder.Name + " (contacts/" + folder.Items.Count + "), " + folder.FolderPath + " (" + folder.EntryID + ")");
					if (IO.File.Exists(Ribbon2.get_config_filename(folder)))
					{
						dav_folder<Outlook.ContactItem> df = new dav_folder<Outlook.ContactItem>(folder, lgr, this, current_context, null);
						c_folders.Add(df);
					}
				}
				else
				{
					lgr.log("folder " + folder.Name + ", " + folder.FolderPath + " (" + folder.EntryID + ")");
					continue;
				}

				Outlook.Folders subfolders = folder.Folders;
				if (subfolders != null && subfolders.Count > 0)
				{
					search_folders(subfolders);
				}
			}
		}

		void ThisAddIn_Startup(object sender, System.EventArgs e)
		{
			if (lgr == null)
			{
				lgr = new logger();
			}
			
			string executing_assembly = Assembly.GetExecutingAssembly().Location;
			string setup_dir = get_install_dir();
			string so_ver = "<empty>";
			string dll_ver = "<empty>";
			if (IO.File.Exists(setup_dir + "setup.exe"))
			{
				System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(setup_dir + "setup.exe");
				so_ver = string.Format("{0}.{1:D2}.{2}", fvi.ProductMajorPart, fvi.ProductMinorPart, fvi.ProductBuildPart);
			}
			if (IO.File.Exists(executing_assembly))
			{
				System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(executing_assembly);
				dll_ver = string.Format("{0}.{1:D2}.{2}", fvi.ProductMajorPart, fvi.ProductMinorPart, fvi.ProductBuildPart);
			}
			try
			{
				// try to obtain the exact version number under which the deployed package is registered
				System.Version cur_ver = System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion;
				dll_ver = string.Format("{0}.{1:D2}.{2}", cur_ver.Major, cur_ver.Minor, cur_ver.Build);
			}
			catch
			{
				// that's ok, proceed
			}
			lgr.log("\n----- Startup -----\n" + "pelbeFen Outlook DAV");
			lgr.log("setup.exe " + so_ver + " in: " + setup_dir + "setup.exe");
			lgr.log("dll " + dll_ver + " in: " + executing_assembly);

			try
			{
				executing_assembly = executing_assembly.Substring(0, executing_assembly.Length - 3) + "pdb";
				string src_pdb = setup_dir + "outlook_dav.pdb";
				if (!IO.File.Exists(executing_assembly) && IO.File.Exists(src_pdb))
				{
					lgr.log("File copy: " + src_pdb + " -> " + executing_assembly);
					IO.File.Copy(src_pdb, executing_assembly);
				}
			}
			catch (System.Exception exc1)
			{
				lgr.log("startup exception1: " + exc1.Message + "\nsrc: " + exc1.Source + "\nstack: " + exc1.StackTrace);
			}

			lgr.log("install_dir: " + setup_dir);
			
			init_timezone_mapping();

			string key_file = get_program_data_path() + "key2.outlook_dav";
			if (IO.File.Exists(key_file))
			{
				string info;
				bool key_valid = check_key(key_file, out info);
				lgr.log("check_key: " + info);
				if (!key_valid)
				{
					MessageBox.Show(info, "pelbeFen Outlook DAV");
					return;
				}
			}
			else
			{
				// after this date, the addon is disabled
				DateTime limit_date = new DateTime(2016, 4, 10);
				if (DateTime.Now > limit_date)
				{
					lgr.log("version expired");
					MessageBox.Show("This version of pelbeFen Outlook DAV is expired.\n" + "Please check www.dav-addin.example for a newer version", "pelbeFen Outlook DAV");
					return;
				}
			}
			
			read_test_items();
			
			try
			{
				string ignore_ssl_val = get_reg_key("Software\\pelbeFen\\Outlook_dav", "Software\\Wow6432Node\\pelbeFen\\Outlook_dav", "ignore_ssl_errors");
				if (ignore_ssl_val == "1")
				{
					System.Net.ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(remote_certificate_validation_callback);
				}

				form = new Form();
				get_context();
				
				if (!IO.Directory.Exists(get_appdata_path() + "backup"))
				{
					IO.Directory.CreateDirectory(get_appdata_path() + "backup");
				}

				// start backup housekeeping in a background thread
				System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback((unused) =>
				{
					cleanup_backup();
				}));

				Outlook._Folders all_folders = Application.Session.Folders;
				Outlook.Folder folder = all_folders.GetFirst() as Outlook.Folder;
				while (folder != null)
				{
					lgr.log("searching top level folder: " + folder.Name);
					Outlook._Folders subfolders = folder.Folders;
					search_folders(subfolders);
					
					folder = all_folders.GetNext() as Outlook.Folder;
				}
			}
			catch (System.Exception exc2)
			{
				lgr.log("startup exception2: " + exc2.Message + "\nsrc: " + exc2.Source + "\nstack: " + exc2.StackTrace);
			}
		}

		void work_to_folder(string what, object arg)
		{
			lgr.log("work_to_folder: " + what);
			
			if (what == "sync")
			{
				foreach (dav_folder<Outlook.AppointmentItem> df in a_folders)
				{
					df.check_local_folder(true);
				}
				foreach (dav_folder<Outlook.TaskItem> df in t_folders)
				{
					df.check_local_folder(true);
				}
				foreach (dav_folder<Outlook.ContactItem> df in c_folders)
				{
					df.check_local_folder(true);
				}
			}	// sync ?
			else if (what == "config")
			{
				start_config(arg as string);
			}	// config ?
			else if (what == "add_folder")
			{
				// new configuration in an already running session
				Outlook.Folder folder = arg as Outlook.Folder;
				if (folder.DefaultItemType == Outlook.OlItemType.olAppointmentItem)
				{
					if (a_folders.FindIndex(x => x.folder.EntryID == folder.EntryID) < 0)
					{
						dav_folder<Outlook.AppointmentItem> df = new dav_folder<Outlook.AppointmentItem>(folder, lgr, this, current_context, null);
						a_folders.Add(df);
					}
				}
				else if (folder.DefaultItemType == Outlook.OlItemType.olTaskItem)
				{
					if (t_folders.FindIndex(x => x.folder.EntryID == folder.EntryID) < 0)
					{
						dav_folder<Outlook.TaskItem> df = new dav_folder<Outlook.TaskItem>(folder, lgr, this, current_context, null);
						t_folders.Add(df);
					}
				}
				else if (folder.DefaultItemType == Outlook.OlItemType.olContactItem)
				{
					if (c_folders.FindIndex(x => x.folder.EntryID == folder.EntryID) < 0)
					{
						dav_folder<Outlook.ContactItem> df = new dav_folder<Outlook.ContactItem>(folder, lgr, this, current_context, null);
						c_folders.Add(df);
					}
				}
			}	// add_folder ?
		}	// work_to_folder ()

		protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
		{
			if (lgr == null)
			{
				lgr = new logger();
			}
			return new Ribbon2(lgr.log, work_to_folder);
		}

		void ThisAddIn_Shutdown(object sender, System.EventArgs e)
		{
			lgr.log("shutdown");
			
			foreach (dav_folder<Outlook.AppointmentItem> df in a_folders)
			{
				df.deinit();
			}
			foreach (dav_folder<Outlook.TaskItem> df in t_folders)
			{
				df.deinit();
			}
			foreach (dav_folder<Outlook.ContactItem> df in c_folders)
			{
				df.deinit();
			}
			lgr.log("shutdown complete");
		}

		#region VSTO generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InternalStartup()
		{
			this.Startup += new System.EventHandler(ThisAddIn_Startup);
			this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public ThisAddIn(Microsoft.Office.Tools.Outlook.Factory factory, System.IServiceProvider serviceProvider) :
			base(factory, serviceProvider, "AddIn", "ThisAddIn")
		{
			Globals.Factory = factory;
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected override void Initialize()
		{
			base.Initialize();
			this.Application = this.GetHostItem<Outlook.Application>(typeof(Outlook.Application), "Application");
			Globals.ThisAddIn = this;
			System.Windows.Forms.Application.EnableVisualStyles();
			this.InitializeCachedData();
			this.InitializeControls();
			this.InitializeComponents();
			this.InitializeData();
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected override void FinishInitialization()
		{
			this.InternalStartup();
			this.OnStartup();
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected override void InitializeDataBindings()
		{
			this.BeginInitialization();
			this.BindToData();
			this.EndInitialization();
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void InitializeCachedData()
		{
			if (this.DataHost == null)
			{
				return;
			}
			if (this.DataHost.IsCacheInitialized)
			{
				this.DataHost.FillCachedData(this);
			}
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void InitializeData()
		{
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void BindToData()
		{
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		private void StartCaching(string MemberName)
		{
			this.DataHost.StartCaching(this, MemberName);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		private void StopCaching(string MemberName)
		{
			this.DataHost.StopCaching(this, MemberName);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		private bool IsCached(string MemberName)
		{
			return this.DataHost.IsCached(this, MemberName);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void BeginInitialization()
		{
			this.BeginInit();
			this.CustomTaskPanes.BeginInit();
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void EndInitialization()
		{
			this.CustomTaskPanes.EndInit();
			this.EndInit();
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void InitializeControls()
		{
			this.CustomTaskPanes = Globals.Factory.CreateCustomTaskPaneCollection(null, null, "CustomTaskPanes", "CustomTaskPanes", this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void InitializeComponents()
		{
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		private bool NeedsFill(string MemberName)
		{
			return this.DataHost.NeedsFill(this, MemberName);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected override void OnShutdown()
		{
			this.CustomTaskPanes.Dispose();
			base.OnShutdown();
		}

		#endregion

		public partial class mock_http_server
		{
			public void init()
			{
				store = new Dictionary<string, string>();
				etags = new Dictionary<string, string>();
				no_etag_on_upload = false;
				rename_uploads = false;
				op_cnt = 0;
				propfind_cnt = 0;
			}

			static System.Xml.Linq.XElement parse_xml(string s)
			{
				try
				{
					return System.Xml.Linq.XElement.Parse(s);
				}
				catch (Exception)
				{
					MessageBox.Show("xml parser error in\n" + s, "pelbeFen Outlook DAV test");
					return null;
				}
			}

			string make_response(string key, string href, bool is_card, bool is_etag, bool is_data)
			{
				string resp;
				resp = "<D:response>";
				resp += "<D:href>" + href + "</D:href>";
				if (store.ContainsKey(key))
				{
					resp += "<D:propstat>";
					resp += "<D:status>" + "HTTP/1.1 200 OK" + "</D:status>";
					resp += "<D:prop>";
					if (is_etag == true)
					{
						resp += "<D:getetag>" + etags[key] + "</D:getetag>";
					}
					if (is_data == true)
					{
						if (is_card == true)
						{
							resp += "<card:address-data>" + store[key] + "</card:address-data>";
						}
						else
						{
							resp += "<cal:calendar-data>" + store[key] + "</cal:calendar-data>";
						}
					}
					resp += "</D:prop>";
					resp += "</D:propstat>";
				}
				else
				{
					resp += "<D:status>" + "HTTP/1.1 404 Not Found" + "</D:status>";
				}
				resp += "</D:response>";
				return resp;
			}	// make_response
		}	// class mock_http_server
	}	// class ThisAddIn
}	// namespace outlook_dav
