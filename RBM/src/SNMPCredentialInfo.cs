using System;
using System.ComponentModel;
using ValteMex.SNMP;

namespace RBM
{
	public class SNMPCredentialInfo : ICloneable, INotifyPropertyChanged
	{
		private SNMPCredential _assignedCredential;

		private SNMPVersionFlags _snmpFlags = SNMPVersionFlags.V1 | SNMPVersionFlags.V2 | SNMPVersionFlags.V3;

		public SNMPCredentialInfo() { }

		public SNMPCredentialInfo(SNMPCredential assignedCred)
		{
			_assignedCredential = assignedCred;
		}

		public SNMPCredentialInfo(SNMPCredential assignedCred, bool useV3, bool useV2, bool useV1)
		{
			// Starts from None so only the requested versions are set; all false leaves None,
			// unlike the default of all three.
			_snmpFlags = SNMPVersionFlags.None;

			if (useV1) _snmpFlags |= SNMPVersionFlags.V1;

			if (useV2) _snmpFlags |= SNMPVersionFlags.V2;

			if (useV3) _snmpFlags |= SNMPVersionFlags.V3;

			_assignedCredential = assignedCred;
		}

		#region PropertyChanged

		/// <summary>
		/// This class implements INotifyPropertyChanged and this is the notifier for individual properties to which you can subscribe.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		#region ICloneable Members

		public object Clone()
		{
			// MemberwiseClone also copies the PropertyChanged delegate, so the copy notifies the
			// same listeners as the source.
			SNMPCredentialInfo snmpCloneInfo = (SNMPCredentialInfo)MemberwiseClone();

			// The credential's clone keeps its ID and so Equals it; the property would skip it, so
			// the field is set and the copy gets a credential object of its own.
			if (this.AssignedCredential != null) snmpCloneInfo._assignedCredential = (SNMPCredential)AssignedCredential.Clone();
			return snmpCloneInfo;
		}

		#endregion

		#region Properties

		public SNMPVersionFlags SNMPVersionPreference
		{
			get
			{
				return _snmpFlags;
			}
			set
			{
				if (_snmpFlags != value)
				{
					_snmpFlags = value;
					OnPropertyChanged("SNMPVersionPreference");
				}
			}
		}

		/// <summary>
		/// Indication of whether SNMP V3 is to be used when polling objects for stats
		/// </summary>
		public bool UseV3
		{
			get
			{
				return (_snmpFlags & SNMPVersionFlags.V3) == SNMPVersionFlags.V3;
			}
			set
			{
				// Only UseV3 is announced here, not SNMPVersionPreference, though the flags
				// change.
				if (value != UseV3)
				{
					if (value)
						_snmpFlags |= SNMPVersionFlags.V3;
					else
						_snmpFlags &= ~SNMPVersionFlags.V3;

					OnPropertyChanged("UseV3");
				}
			}
		}

		/// <summary>
		/// Indication of whether SNMP V2 is to be used when polling objects for stats
		/// </summary>
		public bool UseV2
		{
			get
			{
				return (_snmpFlags & SNMPVersionFlags.V2) == SNMPVersionFlags.V2;
			}
			set
			{
				if (value != UseV2)
				{
					if (value)
						_snmpFlags |= SNMPVersionFlags.V2;
					else
						_snmpFlags &= ~SNMPVersionFlags.V2;

					OnPropertyChanged("UseV2");
				}
			}
		}

		/// <summary>
		/// Indication of whether SNMP V1 is to be used when polling objects for stats
		/// </summary>
		public bool UseV1
		{
			get
			{
				return ((SNMPVersionFlags.V1 == (_snmpFlags & SNMPVersionFlags.V1)));
			}
			set
			{
				if (value != UseV1)
				{

					if (value)
						_snmpFlags |= SNMPVersionFlags.V1;
					else
						_snmpFlags &= ~SNMPVersionFlags.V1;

					OnPropertyChanged("UseV1");
				}
			}
		}

		public SNMPCredential AssignedCredential
		{
			get
			{
				return _assignedCredential;
			}
			set
			{
				// object.Equals accepts null on either side, so clearing or first assigning works.
				if (!object.Equals(_assignedCredential, value))
				{
					_assignedCredential = value;
					OnPropertyChanged("AssignedCredential");
				}
			}
		}
		#endregion

		/// <summary>
		/// Community wins first; a null or empty Community on cred1 falls through to Name, and if
		/// both are empty the result is false. Null arguments throw.
		/// </summary>
		public static bool AreEqual(SNMPCredential cred1, SNMPCredential cred2)
		{
			bool equal = false;

			//SNMP cred is a 'read' credential.   Make sure both are supporting the same
			//read credential
			if (cred1.Community == cred2.Community && !string.IsNullOrEmpty(cred1.Community))
			{
				equal = true;
			}
			else if (cred1.Name == cred2.Name && !string.IsNullOrEmpty(cred1.Name))
			{
				equal = true;
			}
			return equal;
		}

		protected void OnPropertyChanged(string propName)
		{
			if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
		}
	}
}
