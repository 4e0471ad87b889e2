// Stand-in for DiskQuotaTypeLibrary, the interop of Windows' disk quota component (the
// DiskQuotaControl COM class of dskquota.dll). These machines have no NTFS quota system: this is
// a plain quota table, its entries kept per volume in DiskQuota.xml (see StateFile.cs), so that a
// quota allotted in one process is found by the next. Sizes are in bytes; QuotaUsed starts at 0
// and nothing here measures real disk use.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace DiskQuotaTypeLibrary
{
    public enum UserNameResolutionConstants
    {
        dqResolveNone = 0,
        dqResolveSync = 1,
        dqResolveAsync = 2
    }

    /// <summary>One user's entry in a volume's quota table; a value that is set is written at once.</summary>
    public interface DIDiskQuotaUser
    {
        double QuotaLimit { get; set; }
        double QuotaThreshold { get; set; }
        double QuotaUsed { get; }
        void Invalidate();
    }

    public class DiskQuotaControlClass
    {
        internal const string FileName = "DiskQuota.xml";
        private string m_volume;

        public UserNameResolutionConstants UserNameResolution { get; set; }

        public void Initialize(string path, bool bReadWrite)
        {
            m_volume = path.TrimEnd('\\', '/').ToUpperInvariant();
        }

        /// <summary>A SID of the local machine's form, the same for the same logon name.</summary>
        public string TranslateLogonNameToSID(string logonName)
        {
            byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(logonName.ToLowerInvariant()));
            return string.Format("S-1-5-21-{0}-{1}-{2}-{3}", BitConverter.ToUInt32(hash, 0), BitConverter.ToUInt32(hash, 4), BitConverter.ToUInt32(hash, 8), 1000 + BitConverter.ToUInt16(hash, 12));
        }

        /// <summary>Adds an entry with no limit for the user, or gives the one the volume holds.</summary>
        public DIDiskQuotaUser AddUser(string logonName)
        {
            string sid = TranslateLogonNameToSID(logonName);
            XDocument saved = StateFile.Update(FileName, Seed, doc =>
            {
                if (Entry(doc, m_volume, sid) == null)
                    Volume(doc, m_volume).Add(new XElement("user", new XAttribute("sid", sid), new XAttribute("name", logonName),
                        new XAttribute("QuotaLimit", -1), new XAttribute("QuotaThreshold", -1), new XAttribute("QuotaUsed", 0)));
            });
            return new QuotaUser(m_volume, sid, Entry(saved, m_volume, sid));
        }

        /// <summary>The volume's entry for a SID, or null when it holds none.</summary>
        public DIDiskQuotaUser FindUser(object sid)
        {
            XElement found = Entry(StateFile.Load(FileName, Seed), m_volume, Convert.ToString(sid));
            return found == null ? null : new QuotaUser(m_volume, Convert.ToString(sid), found);
        }

        public void DeleteUser(DIDiskQuotaUser user)
        {
            QuotaUser entry = (QuotaUser)user;
            StateFile.Update(FileName, Seed, doc => Existing(doc, entry.Volume, entry.Sid).Remove());
        }

        internal static XDocument Seed()
        {
            return new XDocument(new XElement("quotas"));
        }

        internal static XElement Volume(XDocument doc, string volume)
        {
            XElement found = doc.Root.Elements("volume").FirstOrDefault(v => (string)v.Attribute("name") == volume);
            if (found == null)
                doc.Root.Add(found = new XElement("volume", new XAttribute("name", volume)));
            return found;
        }

        internal static XElement Entry(XDocument doc, string volume, string sid)
        {
            return doc.Root.Elements("volume").Where(v => (string)v.Attribute("name") == volume)
                .Elements("user").FirstOrDefault(u => (string)u.Attribute("sid") == sid);
        }

        /// <summary>The volume's entry for a SID; one that the volume no longer holds throws.</summary>
        internal static XElement Existing(XDocument doc, string volume, string sid)
        {
            XElement found = Entry(doc, volume, sid);
            if (found == null)
                throw new InvalidOperationException("the volume has no quota entry for " + sid);
            return found;
        }
    }

    internal class QuotaUser : DIDiskQuotaUser
    {
        internal readonly string Volume;
        internal readonly string Sid;
        private XElement m_entry;

        internal QuotaUser(string volume, string sid, XElement entry)
        {
            Volume = volume;
            Sid = sid;
            m_entry = entry;
        }

        public double QuotaLimit
        {
            get { return (double)m_entry.Attribute("QuotaLimit"); }
            set { write("QuotaLimit", value); }
        }

        public double QuotaThreshold
        {
            get { return (double)m_entry.Attribute("QuotaThreshold"); }
            set { write("QuotaThreshold", value); }
        }

        public double QuotaUsed
        {
            get { return (double)m_entry.Attribute("QuotaUsed"); }
        }

        /// <summary>Drops the values read before, so that the next read sees the volume's table.</summary>
        public void Invalidate()
        {
            m_entry = DiskQuotaControlClass.Existing(StateFile.Load(DiskQuotaControlClass.FileName, DiskQuotaControlClass.Seed), Volume, Sid);
        }

        private void write(string name, double value)
        {
            XDocument doc = StateFile.Update(DiskQuotaControlClass.FileName, DiskQuotaControlClass.Seed,
                d => DiskQuotaControlClass.Existing(d, Volume, Sid).SetAttributeValue(name, value));
            m_entry = DiskQuotaControlClass.Entry(doc, Volume, Sid);
        }
    }
}
