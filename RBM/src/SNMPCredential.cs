/*
 * Holds a named SNMP credential: a community string for versions below 3, or a version 3 session
 * handle, with a generated GUID as its identity. Setting Name through its property raises
 * PropertyChanged, but constructors and deserialization write fields directly without notifying.
 * Credentials round-trip through XML as attributes plus an optional V3Credential child element.
 */
using System;
using System.Xml;
using ValteMex.Net.SNMP;

namespace RBM
{
  	public abstract class CredentialBase: System.ComponentModel.INotifyPropertyChanged
	{
		protected string _name="";
		/// <summary>
		/// Each new instance gets a new GUID. The ID setter or deserialization can replace it, and
		/// Equals compares it.
		/// </summary>
		protected string _guid=Guid.NewGuid().ToString();
		
		public virtual string ID {
			get{ return _guid; }
			set{_guid=value;}
		}

		public virtual string Name {
			get{ return _name; }
			set
			{
				_name = value;
				this.OnPropertyChanged("Name");				
			}
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string name)
		{
			// Copying the handler into a local means a handler removed on another thread after the
			// null check is not invoked through a null reference.
			System.ComponentModel.PropertyChangedEventHandler handler = this.PropertyChanged;
			if(handler != null)
			{
				handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
			}
		}
	}

	public class SNMPCredential : CredentialBase, System.ICloneable
	{
		private string _community;
		private CV3SessionHandle _v3Creds;
		private byte _version=2;


		public SNMPCredential(	)
		{

		}
		public SNMPCredential(byte version, string community, CV3SessionHandle sessionHandle)
		{
			_version = version;
			_community = community;
			_v3Creds = sessionHandle;
		}
		public SNMPCredential(byte version, string community, CV3SessionHandle sessionHandle, string name) 
		{
			_version = version;
			_community = community;
			_v3Creds = sessionHandle;
			_name = name;
		}
		/// <summary>
		/// Makes a new session handle from the source's handle, unlike Clone, whose MemberwiseClone
		/// shares the same handle object. The GUID is not copied, so the copy gets a new ID and is
		/// not Equal to the source.
		/// </summary>
		public SNMPCredential(SNMPCredential cred)
		{
			_version = cred._version;
			_community = cred._community;
			_name = cred._name;
			if(cred._v3Creds != null)
				_v3Creds = new CV3SessionHandle(cred._v3Creds);
		}
		
		public object Clone()
		{
			return this.MemberwiseClone();
		}
	
		public override string ToString()
		{
			if(_version < 3)
				return string.Format("{0} [{1}]", _community, _version.ToString());

			return Name;
		}

		/// <summary>
		/// Equal only when community, GUID, name, session handle (by its own Equals) and version
		/// all match. Two credentials with identical settings but different IDs therefore differ.
		/// </summary>
		public override bool Equals(object obj)
		{
			SNMPCredential scred = obj as SNMPCredential;
			if(scred == null)
				return false;

			if(!object.Equals(this._community, scred._community))
				return false;
			if(!object.Equals(this._guid, scred._guid))
				return false;
			if(!object.Equals(this._name, scred._name))
				return false;
			if(!object.Equals(this._v3Creds, scred._v3Creds))
				return false;
			if(!this._version.Equals(scred._version))
				return false;

			return true;
		}

		public byte Version 
		{
			get{ return _version; }
			set{_version=value;}
		}

		public string Community 
		{
			get{ return _community; }
			set{_community=value;}
		}

		/// <summary>
		/// Reading this property creates an empty session handle when none is set. After such a
		/// read, SerializeToXML writes a V3Credential element even for versions below 3.
		/// </summary>
		public CV3SessionHandle V3Credential
		{
			get{ 
				if(_v3Creds == null) _v3Creds = new CV3SessionHandle();
				return _v3Creds; 
			}
			set{_v3Creds=value;}
		}
		
		public string ListName {

			get{
				string version="";
				if(_version < 3)
					version = " [SNMPv1/2c]";
				else
					version = " [SNMPv3]";

				return _name + version; 
			}
			set { _name=value; }
		}

		/// <summary>
		/// A password counts as a key when the password is empty and the key is not; the same test
		/// applies to privacy below.
		/// </summary>
		public bool AuthPasswordIsKey()
		{
			if(_v3Creds !=null && _v3Creds.AuthPassword.Length ==0 && _v3Creds.AuthKey.Length > 0 )
				return true;
			return false;
		}
		public bool PrivPasswordIsKey()
		{
			if(_v3Creds !=null && _v3Creds.PrivacyPassword.Length ==0 && _v3Creds.PrivacyKey.Length > 0 )
				return true;
			return false;
		}

		public string GetUniqueName()
		{
			if(_version < 3)
				return Community;
			else 
				return _v3Creds.Username;
		}

		public void SerializeToXML(XmlElement element) 
		{			
			XmlDocument d = element.OwnerDocument;
			
			XmlElement newCredEl = d.CreateElement("SNMPCredential");
			element.AppendChild(newCredEl);

			// Add the SNMP settings
			XmlHelper.SetAttribute(d,newCredEl,"Version", _version.ToString());
			XmlHelper.SetAttribute(d,newCredEl,"Community", this._community);
			XmlHelper.SetAttribute(d,newCredEl,"Name", this._name.ToString());
			XmlHelper.SetAttribute(d,newCredEl,"ID",this._guid.ToString());
			if(_v3Creds != null) {
				XmlElement newSessionEl = d.CreateElement("V3Credential"); 
				newCredEl.AppendChild(newSessionEl);
				XmlHelper.SetV3Credentials(d, newSessionEl, _v3Creds);	
			}
		}

		public void DeserializeFromXML(XmlElement element)
		{
			if(element==null)
				throw new System.ArgumentNullException("element");
			
			foreach(XmlAttribute att in element.Attributes) { 
				string name = att.Name.ToUpper(); 
				switch(name) { 
					case "NAME": 
						this._name = att.Value; 
						break; 
					case "VERSION": 
						// A version that does not parse becomes 0, because TryParse overwrites the
						// default of 2. The byte cast keeps only the low byte of larger values.
						int v=2;
						int.TryParse(att.Value, out v);
						_version = (byte)v;
						break; 
					case "COMMUNITY": 
						_community = att.Value; 
						break;
					case "ID":
						_guid= att.Value;
						break;
				}
			}
			// Only the first V3Credential child is read. Attribute names match case-insensitively
			// through ToUpper, but the child name must match exactly.
			foreach(XmlNode el in element.ChildNodes) {
				if(el.Name == "V3Credential") {
					this._v3Creds = new CV3SessionHandle();
					XmlHelper.GetV3Credential((XmlElement)el, this._v3Creds);
					break;
				}
			}
		}
	}
}
