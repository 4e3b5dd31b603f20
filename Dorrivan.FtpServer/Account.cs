/*
 * Holds one FTP account's login data, base directory and flags, plus runtime values about the
 * current device program run that are serialized with them through the data contract. Each
 * property setter stores its value and then raises NotifyPropertyChanged from the base class, so
 * bound listeners see the change. ResetRuntimeMemberValues writes the runtime fields directly and
 * raises no notification. Copies come from the copy constructor, which passes the source to the
 * base constructor and copies every field, or from Copy, which makes a shallow memberwise clone.
 */
using System;
using System.Runtime.Serialization;

namespace Dorrivan.FtpServer
{
	[DataContract]
	public class Account : Base
	{
		public  enum EDeviceProgramState { Undef, Startet, Running, FinishedOK, Validierung, Trocknung, FinishedNOK }

		public Account()
		{
			
		}

		/// <summary>
		/// Copies the login fields and all four runtime fields, so the copy keeps the state of a
		/// run in progress.
		/// </summary>
		public Account(Account b) : base(b)
		{
			_idFtpSite = b.IdFtpSite;
			_userName = b._userName;
			_password = b._password;
			_baseDirectory = b._baseDirectory;
			_aktiv = b._aktiv;
			_dorrivanUser = b._dorrivanUser;

			_runtimePrgBezeichnung = b._runtimePrgBezeichnung;
			_runtimeRemoteIpAddr = b._runtimeRemoteIpAddr;
			_runtimeResultOkCheckGrpProtokollFile = b._runtimeResultOkCheckGrpProtokollFile;
			_runtimeDevicePrgState = b._runtimeDevicePrgState;
		}

		public Account(string uName, string pwd)
		{
			_userName = uName;
			_password = pwd;
		}

		[DataMember]
		string _userName = null;

		[DataMember]
		string _password = null;

		[DataMember]
		string _baseDirectory = null;

		[DataMember]
		int _idFtpSite = 0;

		[DataMember]
		bool _aktiv = false;

		[DataMember]
		bool _dorrivanUser;

		public string UserName
		{
			get { return _userName; }
			set
			{
				_userName = value;
				NotifyPropertyChanged(m => UserName);
			}
		}

		public string Password
		{
			get { return _password; }
			set
			{
				_password = value;
				NotifyPropertyChanged(m => Password);
			}
		}

		public string BaseDirectory
		{
			get { return _baseDirectory; }
			set
			{
				_baseDirectory = value;
				if(!String.IsNullOrEmpty(_baseDirectory))
				{
					// Removes every trailing backslash, e.g. "C:\Ftp\Serie-4711\\" becomes
					// "C:\Ftp\Serie-4711", so later splitting and combining see no trailing
					// separator.
					_baseDirectory = _baseDirectory.TrimEnd('\\');
				}
				NotifyPropertyChanged(m => BaseDirectory);
			}
		}

		public int IdFtpSite
		{
			get { return _idFtpSite; }
			set 
			{
				_idFtpSite = value;
				NotifyPropertyChanged(m => IdFtpSite);
			}
		}

		public bool Aktiv
		{
			get { return _aktiv; }
			set 
			{
				_aktiv = value;
				NotifyPropertyChanged(m => Aktiv);
			}
		}

		public bool DorrivanUser
		{
			get { return _dorrivanUser; }
			set 
			{
				_dorrivanUser = value;
				NotifyPropertyChanged(m => DorrivanUser);
			}
		}

		#region Runtime-Member-Werte, werde persistiert als Protokollfile-Info

		[DataMember]
		string _runtimePrgBezeichnung = null;

		[DataMember]
		string _runtimeRemoteIpAddr = null;

		[DataMember]
		bool? _runtimeResultOkCheckGrpProtokollFile = null;

		[DataMember]
		EDeviceProgramState? _runtimeDevicePrgState;
		#endregion

		public string RuntimePrgBezeichnung
		{
			get { return _runtimePrgBezeichnung; }

			set 
			{
				// Only this setter skips storing and notifying when the value is unchanged; the
				// other setters notify on every assignment.
				if(value == _runtimePrgBezeichnung)
				{
					return;
				}

				_runtimePrgBezeichnung = value;
				NotifyPropertyChanged(m => RuntimePrgBezeichnung);
			}
		}

		public string RuntimeRemoteIpAddr
		{
			get { return _runtimeRemoteIpAddr; }
			set 
			{ 
				_runtimeRemoteIpAddr = value;
				NotifyPropertyChanged(m => RuntimeRemoteIpAddr);
			}
		}

		public bool? RuntimeResultOkCheckGrpProtokollFile
		{
			get { return _runtimeResultOkCheckGrpProtokollFile; }
			set 
			{
				_runtimeResultOkCheckGrpProtokollFile = value;
				NotifyPropertyChanged(m => RuntimeResultOkCheckGrpProtokollFile);
			}
		}

		public EDeviceProgramState? RuntimeDevicePrgState
		{
			get { return _runtimeDevicePrgState; }
			set
			{
				_runtimeDevicePrgState = value;
				NotifyPropertyChanged(m => RuntimeDevicePrgState);
			}
		}

		/// <summary>
		/// Takes the second-to-last path segment and drops its first six characters ("Serie" plus
		/// one more), e.g. "C:\Ftp\Serie-4711\run" splits into C:, Ftp, Serie-4711, run and sets
		/// pNumber to "4711". Returns 0 on success. Any exception returns -1 and leaves pNumber
		/// unchanged, for example a null path, fewer than two segments, or a segment shorter than
		/// six characters.
		/// </summary>
		public static int SeparateDirParts(string baseDir, ref string pNumber)
		{
			try
			{
				string[] parts = baseDir.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
				int count = parts.GetLength(0);
				// base dir ist immer ..\\Serie\123456-20130916
				string serNummer = parts[count - 2];
				serNummer = serNummer.Substring("Serie".Length + 1);
				pNumber = serNummer;
				return 0;
			}
			catch (Exception)
			{
				return -1;
			}
		}

		public Account Copy()
		{
			return (Account)this.MemberwiseClone();
		}

		public int ResetRuntimeMemberValues(bool withIpAddr)
		{
			try
			{
				_runtimePrgBezeichnung = null;
				// The remote IP is kept unless withIpAddr is true.
				if(withIpAddr)
				{
					_runtimeRemoteIpAddr = null;
				}
				_runtimeResultOkCheckGrpProtokollFile = null;
				_runtimeDevicePrgState = null;
				return 0;
			}
			catch (Exception)
			{
				
				return -1;
			}
		}
	}
}
