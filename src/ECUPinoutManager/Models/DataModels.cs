/*
 * Defines the data model of a pinout project. A project holds connectors and attached documents,
 * and each connector holds pins, images and the IDs of linked documents. Most editable fields
 * raise PropertyChanged from their setters so bound views update, and the child lists are
 * ObservableCollections so additions and removals are seen. JsonIgnore keeps the project's file
 * path and the Base64 image and document data out of System.Text.Json output. RecentProject and
 * SearchResult are plain records with no change notification.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ECUPinoutManager.Models
{
    public class Project : INotifyPropertyChanged
    {
        /// <summary>
        /// Each new instance gets a fresh Guid. The public setter lets deserialization replace it
        /// with the saved value.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        
        private string _title = "ECU CONNECTOR PINOUT";
        /// <summary>
        /// Every setter raises PropertyChanged even when the value is unchanged: assigning the same
        /// title again still notifies listeners.
        /// </summary>
        public string Title { get => _title; set { _title = value; OnPropertyChanged(nameof(Title)); } }
        
        private string _author = "";
        public string Author { get => _author; set { _author = value; OnPropertyChanged(nameof(Author)); } }
        
        private string _company = "";
        public string Company { get => _company; set { _company = value; OnPropertyChanged(nameof(Company)); } }
        
        private string _companyPhone = "";
        public string CompanyPhone { get => _companyPhone; set { _companyPhone = value; OnPropertyChanged(nameof(CompanyPhone)); } }
        
        /// <summary>
        /// Both dates default to local time at construction. Nothing in this class updates
        /// ModifiedDate when other properties change.
        /// </summary>
        private DateTime _createdDate = DateTime.Now;
        public DateTime CreatedDate { get => _createdDate; set { _createdDate = value; OnPropertyChanged(nameof(CreatedDate)); } }
        
        private DateTime _modifiedDate = DateTime.Now;
        public DateTime ModifiedDate { get => _modifiedDate; set { _modifiedDate = value; OnPropertyChanged(nameof(ModifiedDate)); } }
        
        private string _application = "";
        public string Application { get => _application; set { _application = value; OnPropertyChanged(nameof(Application)); } }
        
        private string _originalEngine = "";
        public string OriginalEngine { get => _originalEngine; set { _originalEngine = value; OnPropertyChanged(nameof(OriginalEngine)); } }
        
        private string _originalTransmission = "";
        public string OriginalTransmission { get => _originalTransmission; set { _originalTransmission = value; OnPropertyChanged(nameof(OriginalTransmission)); } }
        
        private string _conversionEngine = "";
        public string ConversionEngine { get => _conversionEngine; set { _conversionEngine = value; OnPropertyChanged(nameof(ConversionEngine)); } }
        
        private string _conversionTransmission = "";
        public string ConversionTransmission { get => _conversionTransmission; set { _conversionTransmission = value; OnPropertyChanged(nameof(ConversionTransmission)); } }
        
        private string _customerName = "";
        public string CustomerName { get => _customerName; set { _customerName = value; OnPropertyChanged(nameof(CustomerName)); } }
        
        private string _companyLogo = "";
        public string CompanyLogo { get => _companyLogo; set { _companyLogo = value; OnPropertyChanged(nameof(CompanyLogo)); } }

        private string _manufacturerLogo = "";
        public string ManufacturerLogo { get => _manufacturerLogo; set { _manufacturerLogo = value; OnPropertyChanged(nameof(ManufacturerLogo)); } }

        private string _manufacturerName = "";
        public string ManufacturerName { get => _manufacturerName; set { _manufacturerName = value; OnPropertyChanged(nameof(ManufacturerName)); } }
        
        private string _vehicleImage = "";
        public string VehicleImage { get => _vehicleImage; set { _vehicleImage = value; OnPropertyChanged(nameof(VehicleImage)); } }
        
        /// <summary>
        /// Replacing a collection through its setter raises no notification. Bound views only see
        /// changes made to the existing instance.
        /// </summary>
        public ObservableCollection<Connector> Connectors { get; set; } = new();
        public ObservableCollection<ProjectDocument> Documents { get; set; } = new();

        /// <summary>
        /// Excluded from JSON, so a deserialized project has a null FilePath until a caller sets
        /// it.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string? FilePath { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// With no subscribers the null-conditional invoke does nothing. Being virtual, it lets
        /// subclasses intercept every notification.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class Connector : INotifyPropertyChanged
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        
        private string _name = "";
        public string Name { get => _name; set { _name = value; OnPropertyChanged(nameof(Name)); } }
        
        private string _description = "";
        public string Description { get => _description; set { _description = value; OnPropertyChanged(nameof(Description)); } }
        
        private string _location = "";
        public string Location { get => _location; set { _location = value; OnPropertyChanged(nameof(Location)); } }
        
        private string _manufacturer = "";
        public string Manufacturer { get => _manufacturer; set { _manufacturer = value; OnPropertyChanged(nameof(Manufacturer)); } }
        
        private string _partNumber = "";
        public string PartNumber { get => _partNumber; set { _partNumber = value; OnPropertyChanged(nameof(PartNumber)); } }
        
        private string _series = "";
        public string Series { get => _series; set { _series = value; OnPropertyChanged(nameof(Series)); } }
        
        private string _connectorNotes = "";
        public string ConnectorNotes { get => _connectorNotes; set { _connectorNotes = value; OnPropertyChanged(nameof(ConnectorNotes)); } }
        
        private bool _isDone;
        public bool IsDone { get => _isDone; set { _isDone = value; OnPropertyChanged(nameof(IsDone)); } }
        
        public ObservableCollection<Pin> Pins { get; set; } = new();
        public ObservableCollection<ConnectorImage> Images { get; set; } = new();
        
        // Image paths for the connector views
        public string? FrontViewImage { get; set; }
        /// <summary>
        /// The three view image paths are plain auto-properties with no notification, so views
        /// bound to them don't refresh when they change.
        /// </summary>
        public string? SideViewImage { get; set; }
        public string? IsometricViewImage { get; set; }
        
        // Document references (IDs of linked documents)
        public ObservableCollection<Guid> DocumentIds { get; set; } = new();

        /// <summary>
        /// DocumentIds entries are meant to match ProjectDocument.Id values in the owning project's
        /// Documents. Nothing here checks that they exist.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Lists and combo boxes without a template display the connector's Name. An empty name
        /// shows as blank.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    public class ConnectorImage : INotifyPropertyChanged
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        
        private string _fileName = "";
        public string FileName { get => _fileName; set { _fileName = value; OnPropertyChanged(nameof(FileName)); } }
        
        private string _description = "";
        public string Description { get => _description; set { _description = value; OnPropertyChanged(nameof(Description)); } }
        
        private ImageViewType _viewType;
        /// <summary>
        /// Starts as the enum's zero value until assigned.
        /// </summary>
        public ImageViewType ViewType { get => _viewType; set { _viewType = value; OnPropertyChanged(nameof(ViewType)); } }
        
        /// <summary>
        /// Not serialized: after deserialization ImageData is null, and only Id, FileName,
        /// Description and ViewType are written.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string? ImageData { get; set; } // Base64 encoded image data

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class Pin : INotifyPropertyChanged
    {
        /// <summary>
        /// Unlike the other models, a pin has no Id. It is identified only by its place in its
        /// connector's Pins.
        /// </summary>
        private string _pinNumber = "";
        public string PinNumber { get => _pinNumber; set { _pinNumber = value; OnPropertyChanged(nameof(PinNumber)); } }
        
        /// <summary>
        /// Returns the PinNumber as an integer for proper numerical sorting.
        /// Non-numeric values (like "--") return int.MaxValue to sort them last.
        /// </summary>
        public int PinNumberNumeric
        {
            // Example: "12" gives 12, and " 7" gives 7 because int.TryParse allows surrounding
            // whitespace. "-5" gives -5 and sorts first. "A3", "--" and "" give int.MaxValue, so
            // they sort after every number. As a public get-only property it is written to JSON
            // but never read back.
            get
            {
                if (string.IsNullOrWhiteSpace(_pinNumber) || _pinNumber == "--" || _pinNumber == "-")
                    return int.MaxValue;
                
                if (int.TryParse(_pinNumber, out int result))
                    return result;
                
                return int.MaxValue;
            }
        }
        
        private string _wireColor = "";
        public string WireColor { get => _wireColor; set { _wireColor = value; OnPropertyChanged(nameof(WireColor)); } }
        
        private string _function = "";
        public string Function { get => _function; set { _function = value; OnPropertyChanged(nameof(Function)); } }
        
        private string _signalType = "";
        public string SignalType { get => _signalType; set { _signalType = value; OnPropertyChanged(nameof(SignalType)); } }
        
        private string _notes = "";
        public string Notes { get => _notes; set { _notes = value; OnPropertyChanged(nameof(Notes)); } }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class RecentProject
    {
        /// <summary>
        /// Plain properties with no notification. LastOpened stays DateTime.MinValue until set.
        /// </summary>
        public string FilePath { get; set; } = "";
        public string Title { get; set; } = "";
        public string Application { get; set; } = "";
        public DateTime LastOpened { get; set; }
    }

    public class ProjectDocument : INotifyPropertyChanged
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        
        private string _fileName = "";
        public string FileName { get => _fileName; set { _fileName = value; OnPropertyChanged(nameof(FileName)); } }
        
        private string _description = "";
        public string Description { get => _description; set { _description = value; OnPropertyChanged(nameof(Description)); } }
        
        /// <summary>
        /// Local time at construction, with no change notification.
        /// </summary>
        public DateTime AddedDate { get; set; } = DateTime.Now;
        
        /// <summary>
        /// Not serialized: DocumentData is null after deserialization, while FileName, Description,
        /// AddedDate and Id are written.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string? DocumentData { get; set; } // Base64 encoded

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class SearchResult
    {
        /// <summary>
        /// Both Connector and Pin are nullable. Nothing here links which of them is set to Type.
        /// </summary>
        public SearchResultType Type { get; set; }
        public string Icon { get; set; } = "";
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public Connector? Connector { get; set; }
        public Pin? Pin { get; set; }
    }
}
