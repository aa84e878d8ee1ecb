/*
 * Tracks one file queued for processing: its path, the Processor assigned to it, and a status that
 * moves among Waiting, Processing, Done and Interrupted. Each setter that changes a value raises
 * PropertyChanged for that property and for the values derived from it, so a bound view stays
 * current. The entry also listens to its Processor's PropertyChanged and passes on a Title change
 * as ProcessorInstanceName. Equals and GetHashCode treat entries with the same path and processor
 * as duplicates until this entry is Done.
 */
using System.Linq;
using System.IO;
using System.ComponentModel;

namespace DraneLia
{
    /// <summary>
    /// Only Waiting lets the processor be swapped, as ProcessorInstanceCanBeChanged reports.
    /// </summary>
    public enum ProcessorFileStatus
    {
        Waiting,
        Processing,
        Done,
        Interrupted
    }

    public class ProcessorFile : INotifyPropertyChanged
    {   
        private string m_path;

        private Processor m_processorInstance;
        private ProcessorFileStatus m_status;

        public event PropertyChangedEventHandler PropertyChanged;

        public ProcessorFile(string FilePath)
        {
            m_path = FilePath;
            m_status = ProcessorFileStatus.Waiting;
            m_processorInstance = null;
        }
        public ProcessorFile(string FilePath, Processor ProcessorInstance)
        {
            m_path = FilePath;
            m_status = ProcessorFileStatus.Waiting;
            m_processorInstance = ProcessorInstance;
            // Subscribing here lets a later rename of the processor reach this entry's
            // ProcessorInstanceName.
            if (ProcessorInstance != null) m_processorInstance.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(ProcessorInstanceChanged);
        }

        public bool ProcessorInstanceCanBeChanged
        {
            // True only while Waiting; the ProcessorInstance setter itself does not test this
            // flag.
            get { return m_status == ProcessorFileStatus.Waiting; }
        }

        public Processor ProcessorInstance
        {
            get
            {
                return m_processorInstance;
            }
            set
            {
                // Returning early on the same instance stops the handler from being attached twice
                // and no event is raised.
                if (m_processorInstance == value)
                {
                    return;
                }

                // The old processor is unhooked first, so its Title changes no longer reach this
                // entry; removing a new delegate works because delegates compare by target and
                // method.
                if (m_processorInstance != null) m_processorInstance.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(ProcessorInstanceChanged);
                m_processorInstance = value;
                if (m_processorInstance != null) m_processorInstance.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(ProcessorInstanceChanged);
                OnPropertyChanged("ProcessorInstance");
                // The displayed name depends on the processor, so it is raised along with the
                // processor itself.
                OnPropertyChanged("ProcessorInstanceName");
            }
        }

        public string FileName
        {
            get { return System.IO.Path.GetFileName(m_path); }
        }

        public string ProcessorInstanceName
        {
            get
            {
                if (m_processorInstance == null) return "<none>";
                else return m_processorInstance.Title;
            }
        }
        public string Path
        {
            get
            {
                return m_path;
            }
            set
            {
                if (m_path == value)
                {
                    return;
                }

                m_path = value;
                OnPropertyChanged("Path");
            }
        }

        /// <summary>
        /// Status of the file, should not be set from the outside (only read)
        /// </summary>
        public string StatusTitle
        {
            get
            {
                // Processing and Waiting get trailing dots, while Done and Interrupted show the
                // enum name as is.
                switch(m_status)
                {
                    case ProcessorFileStatus.Processing:
                        return "Processing..";
                    case ProcessorFileStatus.Waiting:
                        return "Waiting..";
                    default:
                        return m_status.ToString();
                }
            }
        }
        public ProcessorFileStatus Status
        {
            get
            {
                return m_status;
            }
            set
            {
                if (m_status == value)
                {
                    return;
                }

                m_status = value;
                OnPropertyChanged("Status");
                OnPropertyChanged("StatusTitle");
                // A status change can flip the display text and whether the processor may change,
                // so all three are raised.
                OnPropertyChanged("ProcessorInstanceCanBeChanged");
            }
        }
        private void ProcessorInstanceChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only Title matters here; other Processor property changes are ignored.
            if (e.PropertyName == "Title") OnPropertyChanged("ProcessorInstanceName");
        }
        public override bool Equals(object obj)
        {
            // An entry is always equal to itself, so a Done entry can still be removed.
            if (ReferenceEquals(this, obj)) return true;
            if (obj != null)
            {
                ProcessorFile other = obj as ProcessorFile;
                // Only this entry's status is tested, not the other's; once this entry is Done,
                // it equals no other entry, so the same path can be added again.
                if (other != null && other.Path == m_path && other.ProcessorInstance == m_processorInstance && m_status != ProcessorFileStatus.Done) return true;
            }
            return false;
        }
        public override int GetHashCode()
        {
            if (m_path != null)
            {
                // Mixes the path and the handler, but not the status, so the hash stays the same
                // when an entry is finished and entries that Equals matches share it; a null path
                // hashes to 0.
                if (m_processorInstance != null) return m_path.GetHashCode() ^ m_processorInstance.GetHashCode();
                else return m_path.GetHashCode();
            }
            return 0;
        }
        private void OnPropertyChanged(string info)
        {
            // With no subscribers the event is null and nothing is raised.
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(info));
        }

    }
}
