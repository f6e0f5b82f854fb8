/*
 * Models the configuration EEPROM of one converter chip as an XML-serializable object. Nested
 * classes hold the USB device, configuration and string descriptor settings, and ParseEEPROM,
 * DataEEPROM and ProgramDevice are left as virtual stubs returning false, null and 0. An object is
 * filled with defaults, copied from another device as a template, or bound to hardware by
 * location, where getEEPROMSize either reads a type word or, on an erased part, writes a test word
 * and looks where it lands. Helper methods translate between packed EEPROM words and the
 * descriptor properties, lay out UTF-16 string descriptors with their pointer words, and compute
 * the rotating XOR checksum kept at ChecksumLocation. GenerateXML serializes the descriptor
 * sections into XMLDocument.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace FTD2XX_NET
{
    // **************************************************************************
    // EEPROM Device
    // **************************************************************************
    [XmlRoot("FT_EEPROM")]
    public class FTDevice
    {
        // Device Class
        public class FT_Chip_Details
        {
            public FT_Chip_Details()
            {
            }
            //Chip type
            public String Type { get; set; }
        }
        public class FT_USB_Device_Descriptor
        {
            public FT_USB_Device_Descriptor() { }
            public byte VID_PID { get; set; }
            public String idVendor { get; set; }
            public String idProduct { get; set; }
            public String bcdUSB { get; set; }
        }
        public class FT_USB_Config_Descriptor
        {
            /// <summary>
            /// Power flags are decoded from and encoded into the low byte of the configuration
            /// word; GetUSBConfig always leaves exactly one of SelfPowered and BusPowered true.
            /// </summary>
            public class FT_BmAttributes
            {
                public FT_BmAttributes()
                {
                }
                // remote wakeup
                public bool RemoteWakeupEnabled { get; set; }
                // device is self powered
                public bool SelfPowered { get; set; }
                // device is bus powered
                public bool BusPowered { get; set; }
            }
            public FT_USB_Config_Descriptor()
            {
            }
            /// <summary>
            /// Created eagerly so DefaultDevice, CopyDevice and GetUSBConfig can set the nested
            /// flags without a null check.
            /// </summary>
            private FT_BmAttributes bmAttributesField = new FT_BmAttributes();
            public FT_BmAttributes bmAttributes
            {
                get { return bmAttributesField; }
                set { bmAttributesField = value; }
            }

            // IO pull downs in USB suspend
            public bool IOpullDown { get; set; }

            // Max Power
            public uint MaxPower { get; set; }
        }
        public class FT_USB_String_Descriptors
        {
            // USB Device Strings
            public String Manufacturer { get; set; }

            public String Product_Description { get; set; }

            /// <summary>
            /// Maps to bit ENABLE_SERIAL_NUMBER (0x08) of the control word through GetDeviceControl
            /// and SetDeviceControl.
            /// </summary>
            public bool SerialNumber_Enabled { get; set; }
            public String SerialNumber { get; set; }
            public String SerialNumberPrefix { get; set; }
            public bool SerialNumber_AutoGenerate { get; set; }
        }
        /// <summary>
        /// TYPE_46, TYPE_52, TYPE_56 and TYPE_66 have the values 70, 82, 86 and 102, which equal
        /// the ID words 0x46, 0x52, 0x56 and 0x66 that getEEPROMSize matches; INVALID marks a
        /// failed or unknown size check.
        /// </summary>
        public enum EEPROM : uint
        {
            TYPE_MTP = 1,
            TYPE_46 = 70,
            TYPE_52 = 82,
            TYPE_56 = 86,
            TYPE_66 = 102,
            INVALID = 255,
            TYPE_FT260 = 8288,
            TYPE_FT260EFUSE = 8289,
            TYPE_FT4222H = 13361,
        }
        /// <summary>
        /// The four descriptor sections come from field initializers, so they exist even on the
        /// constructor paths that skip DefaultDevice and CopyDevice; their strings then stay null.
        /// </summary>
        FT_USB_String_Descriptors USB_String_DescriptorsField = new FT_USB_String_Descriptors();
        // **************************************************************************
        // Define private fields
        // **************************************************************************
        private FT_Chip_Details chip_DetailsField = new FT_Chip_Details();
        private FT_USB_Device_Descriptor USB_Device_DescriptorField = new FT_USB_Device_Descriptor();
        private FT_USB_Config_Descriptor USB_Config_DescriptorField = new FT_USB_Config_Descriptor();

        // constants
        public const UInt16 PULL_DOWN_IN_USB_SUSPEND  =	0x04;      
        /// <summary>
        /// Bits of the device control word: PULL_DOWN_IN_USB_SUSPEND and this one are read by
        /// GetDeviceControl and set or cleared by SetDeviceControl.
        /// </summary>
        public const UInt16 ENABLE_SERIAL_NUMBER      =	0x08;	
        /// <summary>
        /// Bits of the configuration word's low byte; SetUSBConfig always sets BUS_POWERED, and
        /// GetUSBConfig treats a device as self powered only when both power bits are set.
        /// </summary>
        public const UInt16 SELF_POWERED        	  =	0x40;			
        public const UInt16 BUS_POWERED         	  =	0x80;                   
        public const UInt16 USB_REMOTE_WAKEUP   	  =	0x20;

        public const string FTDI_Default_VID = "0403"; //FTDI Vendor ID default value
        // error constants
        public const byte SUCCESS               = 0x00;
        /// <summary>
        /// Status codes returned by byte-valued methods such as WriteStringDescriptor and
        /// ProgramUsbDescriptors, with 0 as SUCCESS.
        /// </summary>
        public const byte INVALID_HANDLE        = 0x01;
        public const byte PROGRAMMING_CANCELLED = 0x02;
        public const byte INVALID_PARAMETER     = 0x03;
        public const byte INVALID_DEVICE        = 0x04;
        public const byte PROGRAMMING_FAILED    = 0x05;
        public const byte INVALID_EEPROM        = 0x06;
        public const byte INVALID_DATA          = 0x07;

        public const byte OTHER_ERROR           = 0xFF;

        // **************************************************************************
        // FT_PROGRAM_DATA Constructors
        // **************************************************************************
        public FTDevice() // default
        {
            // DefaultDevice calls the virtual DefaultPID and DefaultDescription, so a subclass
            // instance gets its overrides' values even though this runs in the base constructor.
            Chip_Details.Type = "None";
            LocationID = 0;
            LocationPath = "";
            DefaultDevice();
        }
        public FTDevice(FTDevice ft) // copy constructor
        {
            LocationID = 0;
            LocationPath = "";
            // A null source leaves the descriptor sections with null strings and Chip_Details.Type
            // unset; CopyDevice does not copy Chip_Details.Type either, which matters to
            // applyTemplate's type check.
            if (ft == null)
                return;
            CopyDevice(ft);
        }
        public FTDevice(FTDI d2xx, byte locID) // open from device constructor
        {
            // The single byte is passed both as the location ID and as the EEPROM word address
            // that getEEPROMSize reads as a type ID.
            NewFTDevice(d2xx, locID, locID); 
        }
        public void NewFTDevice(FTDI d2xx, UInt32 locID, byte eeType)
        {
            LocationID = locID;
            LocationPath = "";
            // The device is opened by LocationID before getEEPROMSize talks to it; eeType is the
            // word address whose content is read as the type ID.
            OpenDevice(d2xx);

            //Initial read of EEPROM
            getEEPROMSize(d2xx, eeType);
        }
        // **************************************************************************
        // DefaultDevice()
        // **************************************************************************
        public void DefaultDevice()
        {
            // A fresh object assumes a 128-word EEPROM with the checksum in its last word, index
            // 127.
            EEPROMSize = 128;
            ChecksumLocation = EEPROMSize - 1;

            //device descriptor
            USB_Device_Descriptor.VID_PID = 0;
            USB_Device_Descriptor.idVendor = FTDI_Default_VID;
            USB_Device_Descriptor.idProduct = DefaultPID();
            USB_Device_Descriptor.bcdUSB = "USB 2.0";

            //configuration descriptor
            USB_Config_Descriptor.bmAttributes.RemoteWakeupEnabled = false;
            USB_Config_Descriptor.bmAttributes.SelfPowered = false;
            USB_Config_Descriptor.bmAttributes.BusPowered = true;
            USB_Config_Descriptor.MaxPower = 100;
            USB_Config_Descriptor.IOpullDown = false;

            //string descriptors
            USB_String_Descriptors.Manufacturer = "FTDI";
            USB_String_Descriptors.Product_Description = DefaultDescription();
            USB_String_Descriptors.SerialNumber_Enabled = true;
            USB_String_Descriptors.SerialNumber = "";
            USB_String_Descriptors.SerialNumberPrefix = "FT";
        }
        // **************************************************************************
        // CopyDevice()
        // **************************************************************************
        public void CopyDevice(FTDevice ft)
        {
            EEPROMSize = ft.EEPROMSize;
            ChecksumLocation = ft.ChecksumLocation;

            // A source still on its class's default PID hands over this object's own default
            // instead, and only a customised PID is copied. Example: source idProduct 6001 equal
            // to its DefaultPID gives this object its own DefaultPID(), while idProduct 1234 is
            // copied as is.
            if (ft.DefaultPID() != ft.USB_Device_Descriptor.idProduct)
                USB_Device_Descriptor.idProduct = ft.USB_Device_Descriptor.idProduct;
            else
                USB_Device_Descriptor.idProduct = DefaultPID();

            //device descriptor
            USB_Device_Descriptor.VID_PID = ft.USB_Device_Descriptor.VID_PID;
            USB_Device_Descriptor.idVendor = ft.USB_Device_Descriptor.idVendor;
            USB_Device_Descriptor.bcdUSB = ft.USB_Device_Descriptor.bcdUSB;

            //configuration descriptor
            USB_Config_Descriptor.bmAttributes.RemoteWakeupEnabled = ft.USB_Config_Descriptor.bmAttributes.RemoteWakeupEnabled;
            USB_Config_Descriptor.bmAttributes.SelfPowered = ft.USB_Config_Descriptor.bmAttributes.SelfPowered;
            USB_Config_Descriptor.bmAttributes.BusPowered = ft.USB_Config_Descriptor.bmAttributes.BusPowered;
            USB_Config_Descriptor.IOpullDown = ft.USB_Config_Descriptor.IOpullDown;
            USB_Config_Descriptor.MaxPower = ft.USB_Config_Descriptor.MaxPower;

            //string descriptors
            USB_String_Descriptors.Manufacturer = ft.USB_String_Descriptors.Manufacturer;
            USB_String_Descriptors.Product_Description = ft.USB_String_Descriptors.Product_Description;
            USB_String_Descriptors.SerialNumber_Enabled = ft.USB_String_Descriptors.SerialNumber_Enabled;
            USB_String_Descriptors.SerialNumber= ft.USB_String_Descriptors.SerialNumber;
            USB_String_Descriptors.SerialNumberPrefix = ft.USB_String_Descriptors.SerialNumberPrefix;
            USB_String_Descriptors.SerialNumber_AutoGenerate = ft.USB_String_Descriptors.SerialNumber_AutoGenerate;

            // Marking the copy as a template makes OpenDevice return false without touching the
            // hardware.
            isTemplate = true;

            DeviceTitle = ft.DeviceTitle;
        }
        // **************************************************************************
        // applyTemplate
        // **************************************************************************
        public bool applyTemplate(FTDevice ft)
        {
            // A template of another chip type is refused before any field changes, so a false
            // return leaves this object untouched.
            if (ft.Chip_Details.Type != Chip_Details.Type)
                return false;   //inconsistent templating

            //Apply only some elements from the template device
            {
                // Identity, power and string settings, serial number included, are copied; EEPROM
                // size, checksum location, location and title keep their current values.
                USB_String_Descriptors.SerialNumber_AutoGenerate = ft.USB_String_Descriptors.SerialNumber_AutoGenerate;

                //device descriptor
                USB_Device_Descriptor.idVendor = ft.USB_Device_Descriptor.idVendor;
                USB_Device_Descriptor.idProduct = ft.USB_Device_Descriptor.idProduct;
                USB_Device_Descriptor.VID_PID = ft.USB_Device_Descriptor.VID_PID;
                USB_Device_Descriptor.bcdUSB = ft.USB_Device_Descriptor.bcdUSB;

                //configuration descriptor
                USB_Config_Descriptor.bmAttributes.RemoteWakeupEnabled = ft.USB_Config_Descriptor.bmAttributes.RemoteWakeupEnabled;
                USB_Config_Descriptor.bmAttributes.SelfPowered = ft.USB_Config_Descriptor.bmAttributes.SelfPowered;
                USB_Config_Descriptor.bmAttributes.BusPowered = ft.USB_Config_Descriptor.bmAttributes.BusPowered;
                USB_Config_Descriptor.IOpullDown = ft.USB_Config_Descriptor.IOpullDown;
                USB_Config_Descriptor.MaxPower = ft.USB_Config_Descriptor.MaxPower;

                //string descriptors
                USB_String_Descriptors.Manufacturer = ft.USB_String_Descriptors.Manufacturer;
                USB_String_Descriptors.Product_Description = ft.USB_String_Descriptors.Product_Description;
                USB_String_Descriptors.SerialNumber_Enabled = ft.USB_String_Descriptors.SerialNumber_Enabled;
                USB_String_Descriptors.SerialNumber = ft.USB_String_Descriptors.SerialNumber;
                USB_String_Descriptors.SerialNumberPrefix = ft.USB_String_Descriptors.SerialNumberPrefix;

            }

            return true;
        }
        // **************************************************************************
        // Define public fields
        // **************************************************************************
        public FT_Chip_Details Chip_Details
        {
            get { return chip_DetailsField; }
            set { chip_DetailsField = value; }
        }

        public FT_USB_Device_Descriptor USB_Device_Descriptor
        {
            get { return USB_Device_DescriptorField; }
            set { USB_Device_DescriptorField = value; }
        }

        public FT_USB_Config_Descriptor USB_Config_Descriptor
        {
            get { return USB_Config_DescriptorField; }
            set { USB_Config_DescriptorField = value; }
        }

        public FT_USB_String_Descriptors USB_String_Descriptors
        {
            get { return USB_String_DescriptorsField; }
            set { USB_String_DescriptorsField = value; }
        }

        /// <summary>
        /// XmlIgnore keeps runtime state out of GenerateXML's output; among this class's members
        /// only Chip_Details and the three descriptor sections are serialized.
        /// </summary>
        [XmlIgnore()]
        public XmlDocument XMLDocument { get; set; }
        // **************************************************************************
        // Define other fields
        // **************************************************************************
        [XmlIgnore()]
        public bool isEdited { get; set; }
        [XmlIgnore()]
        public bool isTemplate { get; set; }
        [XmlIgnore()]
        public UInt32 LocationID { get; set; }
        [XmlIgnore()]
        public String LocationPath { get; set; }
        [XmlIgnore()]
        public EEPROM EEPROMType { get; set; }
        [XmlIgnore()]
        public UInt32 EEPROMSize { get; set; }
        [XmlIgnore()]
        public bool EEPROMBlank { get; set; }
        [XmlIgnore()]
        public UInt16[] DeviceData { get; set; }
        [XmlIgnore()]
        public string DeviceOutput { get; set; }
        [XmlIgnore()]
        public string DeviceTitle { get; set; }

        // **************************************************************************
        // Virtual methods
        // **************************************************************************

        // Default methods
        public virtual bool isErasable()
        {
            return true;
        }
        /// <summary>
        /// Upper bound on the combined character count of serial number, manufacturer and product
        /// description, enforced by CheckStringLengths.
        /// </summary>
        [XmlIgnore()]
        public virtual UInt16 stringDescriptorLength { get { return 44; } }
        /// <summary>
        /// Used by DefaultDevice and CopyDevice, so an override changes both the initial PID and
        /// which PID CopyDevice treats as the default.
        /// </summary>
        public virtual String DefaultPID()
        {
            return "6001";
        }
        public virtual String DefaultDescription()
        {
            return "USB <-> Serial Converter";
        }

        public virtual bool ApplyTemplate(object ft)
        {
            // The as cast yields null for an argument that is not an FTDevice, and applyTemplate
            // reads ft.Chip_Details without a null check, so such an argument throws
            // NullReferenceException.
            return applyTemplate(ft as FTDevice);
        }
        //The below need to be overridden
        public virtual bool ParseEEPROM(UInt16[] dataRead) { return false; }
        public virtual UInt16[] DataEEPROM(bool check) { return null; }
        public virtual byte ProgramDevice(FTDI d2xx) { return 0; }

        // **************************************************************************
        // OpenDevice()
        // **************************************************************************
        public bool OpenDevice(FTDI d2xx)
        {
            // Templates short-circuit to false before OpenByLocation is called; otherwise the
            // result is true exactly when OpenByLocation returns FT_OK.
            return !(isTemplate || d2xx.OpenByLocation(LocationID) != FTDI.FT_STATUS.FT_OK);
        }
        // **************************************************************************
        // getEEPROMSize()
        // **************************************************************************
        public UInt32 getEEPROMSize(FTDI d2xx, byte location)
        {
            // Value written to word 0xC0 when the type word reads as erased; the position where it
            // reads back reveals the part size.
            UInt16 testValue = 0xC0;
            UInt16 dataRead = 0;
            UInt16 deviceID = 0;
            FTDI.FT_STATUS FT_Result;
            UInt16[] testRead = new UInt16[3] { 0, 0, 0 };
            
            // The word at the given address is taken as a type ID; 0xFFFF is treated as an erased
            // part and goes to the write probe below.
            FT_Result = d2xx.ReadEEPROMLocation(location, ref deviceID);
            if (deviceID != 0xFFFF)
            {
                switch (deviceID)
                {
                    // ID 0, also what a failed read leaves, sets INVALID with 0x40 words and skips
                    // the write probe, which would erase a part that is not blank.
                    case 0:
                        EEPROMType = EEPROM.INVALID;
                        EEPROMSize = 0x40;
                        EEPROMBlank = false;
                        ChecksumLocation = EEPROMSize - 1;
                        return 0x0;
                    case 0x46:
                        EEPROMType = EEPROM.TYPE_46;
                        EEPROMSize = 0x40;
                        EEPROMBlank = false;
                        ChecksumLocation = EEPROMSize - 1;
                        return 0x40;
                    case 0x56:
                        EEPROMType = EEPROM.TYPE_56;
                        EEPROMSize = 0x80;
                        EEPROMBlank = false;
                        ChecksumLocation = EEPROMSize - 1;
                        return 0x80;
                    case 0x52:
                        EEPROMType = EEPROM.TYPE_52;
                        EEPROMSize = 0x400;
                        EEPROMBlank = false;
                        ChecksumLocation = EEPROMSize - 1;
                        return 0x400;
                    case 0x66:
                        EEPROMType = EEPROM.TYPE_66;
                        EEPROMSize = 0x80;
                        EEPROMBlank = false;
                        ChecksumLocation = EEPROMSize - 1;
                        return 0x100;
                    // Any other non-erased ID means an unknown part: size 0, marked blank, and
                    // ChecksumLocation keeps its previous value.
                    default:
                        EEPROMType = EEPROM.INVALID;
                        EEPROMSize = 0x0;
                        EEPROMBlank = true;
                        return 0x0;
                }
            }
            FT_Result = d2xx.WriteEEPROMLocation(0xC0, testValue);
            d2xx.ReadEEPROMLocation(0xC0, ref testRead[0]);
            d2xx.ReadEEPROMLocation(0x40, ref testRead[1]);
            d2xx.ReadEEPROMLocation(0, ref testRead[2]);
             
            // A failed write to 0xC0 ends the probe with size 0, and EEPROMBlank is not set on
            // this path.
            if (FT_Result != FTDI.FT_STATUS.FT_OK)
            {
                //Cannot write to last address of 0x40 size EEPROM
                EEPROMType = EEPROM.INVALID;
                EEPROMSize = 0x0;
                return 0x0;
            }
            else
                EEPROMBlank = true;

            {
                //Check if 0x40 is type
                // The checks rely on addresses wrapping at the part's size, so the word written at
                // 0xC0 reappears at 0xC0 mod size: at 0 for 0x40 words, at 0x40 for 0x80 words and
                // at 0xC0 for 0x100 words. The smallest size must be checked first, because on a
                // 0x40-word part address 0x40 also wraps to 0 and would show the value too.
                FT_Result = d2xx.ReadEEPROMLocation(0, ref dataRead);
                if ((FT_Result == FTDI.FT_STATUS.FT_OK) && (dataRead == testValue))
                {
                    // Each match erases the part so the test word does not remain in the EEPROM.
                    EraseEEPROM(d2xx);
                    EEPROMType = EEPROM.TYPE_46;
                    EEPROMSize = 0x40;
                    ChecksumLocation = EEPROMSize - 1;
                    return 0x40;
                }
            }

            {
                //Check if 0x80 is type
                FT_Result = d2xx.ReadEEPROMLocation(0x40, ref dataRead);
                if ((FT_Result == FTDI.FT_STATUS.FT_OK) && (dataRead == testValue))
                {
                    EraseEEPROM(d2xx);
                    EEPROMType = EEPROM.TYPE_56;
                    EEPROMSize = 0x80;
                    ChecksumLocation = EEPROMSize - 1;
                    return 0x80;
                }
            }

            {
                //Check if 0x100 is type
                FT_Result = d2xx.ReadEEPROMLocation(0xC0, ref dataRead);
                if ((FT_Result == FTDI.FT_STATUS.FT_OK) && (dataRead == testValue))
                {
                    EraseEEPROM(d2xx);
                    EEPROMType = EEPROM.TYPE_66;
                    EEPROMSize = 0x80;
                    ChecksumLocation = EEPROMSize - 1;
                    return 0x100;                    
                }
            }
            
            //leave as is if something isn't read

            EraseEEPROM(d2xx);
            // No wrap was seen: the part has been erased and 0 is returned, with EEPROMType and
            // EEPROMSize left as set before.
            return 0;
        }
        // **************************************************************************
        // ProgramEEPROM()
        // **************************************************************************
        protected virtual bool ProgramEEPROM(FTDI d2xx, UInt16[] dataToWrite, UInt32 numWords)
        {
            // Zero means the whole EEPROM is programmed; dataToWrite must hold at least numWords
            // entries.
            if (numWords == 0)
            {
                numWords = EEPROMSize;
            }

            // The same rotating XOR checksum as CalculateChecksum runs over the words as they are
            // written, seeded with 0xAAAA.
            UInt16 checksumValue = 0xAAAA;
            FTDI.FT_STATUS FT_Result = FTDI.FT_STATUS.FT_OK;
    
            // Program and read pages of FT_EEPROM
            for (UInt32 currentAddr = 0; currentAddr < numWords; currentAddr++)
            {
                FT_Result = d2xx.WriteEEPROMLocation(currentAddr, dataToWrite[currentAddr]);
                // The first failed write stops the loop, leaving later words unwritten and the
                // running checksum incomplete.
                if (FT_Result != FTDI.FT_STATUS.FT_OK)
                {
                    break;
                }
                UInt16 data = (UInt16)(dataToWrite[currentAddr] ^ checksumValue);
                // Rotate left by one bit within 16 bits. Example: seed 0xAAAA XOR word 0x0000
                // gives 0xAAAA, which rotates to 0x5555.
                checksumValue = (UInt16)(data << 1 | data >> 15);
            }
    
            // When the checksum word was filled by CalculateChecksum, XORing it with the running
            // value gives 0 and the rotation keeps 0, so a correct image of ChecksumLocation + 1
            // words ends at 0, and trailing zero words keep it there. False means a write failed
            // or the image's checksum does not match.
            return ((checksumValue == 0) && (FT_Result == FTDI.FT_STATUS.FT_OK));
        }
        // *********************************************************
        // read methods
        // *********************************************************

        // **************************************************************************
        // CalculateChecksum
        // **************************************************************************
        protected UInt32 ChecksumLocation {
            // Word index of the checksum; every assignment in this file sets it to EEPROMSize - 1
            // or copies it from another device.
            get;
            set;
        }
    
        protected virtual void CalculateChecksum(UInt16[] data)
        {
            // Covers words 0 to ChecksumLocation - 1 only, so the stored checksum never feeds into
            // itself; ProgramEEPROM checks the result by running the same loop over the checksum
            // word too.
            UInt16 checksumValue = 0xAAAA;
            for (UInt32 a = 0; a < ChecksumLocation; a++)
            {
                UInt16 data2 = (UInt16)(data[a] ^ checksumValue);
                checksumValue = (UInt16)(data2 << 1 | data2 >> 15);
            }
            // data must have more than ChecksumLocation entries, or indexing throws
            // IndexOutOfRangeException.
            data[ChecksumLocation] = checksumValue;
        }

        // **************************************************************************
        // EraseEEPROM()
        // **************************************************************************
        public bool EraseEEPROM(FTDI d2xx)
        {
            return d2xx.EraseEEPROM() == FTDI.FT_STATUS.FT_OK;
        }

        public void ClearUserDataArea(int saddr, int eeprom_size, ref UInt16[] dataToWrite)
        {
            // Zeros indices saddr through eeprom_size - 1; nothing happens when saddr >=
            // eeprom_size, and eeprom_size must not exceed dataToWrite.Length.
            while (saddr < eeprom_size)
                dataToWrite[saddr++] = 0x0;
        }

        // **************************************************************************
        // GenerateXML()
        // **************************************************************************
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        public bool GenerateXML()
        {

            // The serializer writes into a StringBuilder through this writer so the XML can be
            // loaded into XMLDocument straight from a string.
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);

            XMLDocument = new XmlDocument();
            // GetType() makes the serializer use the runtime subclass, so properties declared by a
            // subclass are exported as well.
            XmlSerializer ser = new XmlSerializer(GetType());
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            try
            {
                // Mapping the empty prefix to the empty namespace keeps the serializer from adding
                // xsi and xsd namespace declarations to the root element.
                ns.Add("", "");
                ser.Serialize(sw, this, ns);
                // Serialization or parse errors are not caught; they propagate after the finally
                // block closes the writer, so the method either returns true or throws.
                XMLDocument.LoadXml(sb.ToString());

                return true;
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }

        }
        // **************************************************************************
        // SetDeviceTitle()
        // **************************************************************************
        public void SetDeviceTitle(uint deviceNumber)
        {
            // A non-empty LocationPath switches the label to the HID form. Example: deviceNumber
            // 2, LocationID 0x1A and an empty path give "Device: 2 [Loc ID:0x1A]".
            if (LocationPath != "")
            {
                DeviceTitle = "Device: " + deviceNumber + " [Loc ID: HID 0x" + LocationID.ToString("X") + "]";
            }
            else
            {
                DeviceTitle = "Device: " + deviceNumber + " [Loc ID:0x" + LocationID.ToString("X") + "]";
            }

        }
        // **************************************************************************
        // GetStringPointer()
        // **************************************************************************
        public UInt16 GetStringPointer(UInt16 data)
        {
            // Keeps the low byte, a byte offset, and halves it into a word address. Example:
            // 0x0A14 gives 0x14 / 2 = 0x0A, the address SetStringDescriptor stores for addrs 0x0A
            // without the rdevice flag.
            return (UInt16)(((byte)data) / 2);
        }
        // **************************************************************************
        // GetStringDescriptor()
        // **************************************************************************
        public String GetStringDescriptor(int addr, UInt16[] dataRead, ref int endAddr)
        {
            string s = "";
            // Address 0 means no string, so an empty string is returned and endAddr is untouched.
            if (addr == 0)
            {
                return s;
            }
            try
            {
                // The header's low byte is the descriptor length in bytes including the 2-byte
                // header, so it is halved and one is subtracted to get the character count.
                // Example: header 0x030A gives 10 / 2 - 1 = 4 characters read from addr + 1 to
                // addr + 4, and endAddr becomes addr + 5.
                int strlen = (((byte)dataRead[addr]) / 2) - 1;
                addr++;
                int endaddr = addr + strlen;

                //create the string from UTF-16 string data descriptor bytes
                for (int i = addr; i < endaddr; i++)
                    s += (char)dataRead[i];

                endAddr = endaddr;
            }
            catch { }

            // An out-of-range read is swallowed by the empty catch, returning the characters
            // gathered so far and leaving endAddr unchanged.
            return s;
        }
        // **************************************************************************
        // GetSerialNumberPrefix()
        // **************************************************************************
        public String GetSerialNumberPrefix()
        {
            try
            {
                // A serial number that is null or shorter than two characters makes this throw,
                // and the catch falls back to "FT", matching DefaultDevice's prefix.
                return USB_String_Descriptors.SerialNumber.Substring(0, 2);
            }
            catch
            {
                return "FT";
            }
        }
        // **************************************************************************
        // GetUSBConfig()
        // **************************************************************************
        public void GetUSBConfig(UInt16 dataRead)
        {
            // The high byte holds power in 2 mA units, as in a USB configuration descriptor, so it
            // is doubled. Example: 0x3280 gives high byte 0x32 = 50, so MaxPower is 100, and low
            // byte 0x80 for bmAttributes.
            USB_Config_Descriptor.MaxPower = 2u * (byte)(dataRead >> 8);

            byte bmAttributes = (byte)dataRead;

            // Self powered only when both 0x40 and 0x80 are set, as in 0xC0; any other
            // combination, including 0x40 alone, reads as bus powered.
            if (((bmAttributes & SELF_POWERED) == SELF_POWERED) && ((bmAttributes & BUS_POWERED) == BUS_POWERED))
            {
                USB_Config_Descriptor.bmAttributes.SelfPowered = true;
                USB_Config_Descriptor.bmAttributes.BusPowered = false;
            }
            else
            {
                USB_Config_Descriptor.bmAttributes.SelfPowered = false;
                USB_Config_Descriptor.bmAttributes.BusPowered = true;
            }

            // Remote wakeup follows bit 0x20 alone, whatever the power bits hold.
            if ((bmAttributes & USB_REMOTE_WAKEUP) == USB_REMOTE_WAKEUP)
            {
                USB_Config_Descriptor.bmAttributes.RemoteWakeupEnabled = true;
            }
            else
            {
                USB_Config_Descriptor.bmAttributes.RemoteWakeupEnabled = false;
            }

        }
        // **************************************************************************
        // GetDeviceControl()
        public void GetDeviceControl(UInt16 dataRead)
        {
            // Only bits 0x04 and 0x08 of the word are examined; all other bits are ignored.
            USB_Config_Descriptor.IOpullDown = ((dataRead & PULL_DOWN_IN_USB_SUSPEND) > 0);
            if ((dataRead & ENABLE_SERIAL_NUMBER) > 0)
                USB_String_Descriptors.SerialNumber_Enabled = true;
            else
                USB_String_Descriptors.SerialNumber_Enabled = false;
        }
        public bool CheckStringLengths()
        {
            // Counts characters, not encoded bytes, and throws if any of the three strings is
            // null. Example: "FTDI" (4) plus "USB <-> Serial Converter" (24) plus an 8-character
            // serial makes 36, within the base limit of 44.
            return USB_String_Descriptors.SerialNumber.Length +
                         USB_String_Descriptors.Manufacturer.Length +
                         USB_String_Descriptors.Product_Description.Length <= stringDescriptorLength;
        }

        // **************************************************************************
        // generateSerialNumber()
        // **************************************************************************
        public string generateSerialNumber()
        {
            // This object's hash code is XORed into the time stamp below, so the result depends on
            // the object as well as the clock.
            int myHash = GetHashCode();
            DateTime dt = DateTime.Now;
            String headerNumber = USB_String_Descriptors.SerialNumberPrefix;
            // Only an empty prefix falls back to "FT"; a null prefix concatenates as nothing,
            // giving a serial with no prefix.
            if (headerNumber == "")
                headerNumber = "FT";    //default

            // Packs local time into 31 bits, with seconds in bits 0-5, minutes in 6-11, hour in
            // 12-16, day in 17-21, month in 22-25 and the year's low five bits in 26-30, then XORs
            // in the hash. Resolution is one second, so calls in the same second with the same
            // hash code return the same serial.
            int number = ((((((dt.Year & 0x1F) << 4 |
                                dt.Month & 0x0F) << 5 |
                                dt.Day & 0x1F) << 5 |
                                dt.Hour & 0x1F) << 6 |
                                dt.Minute & 0x3F) << 6 |
                                dt.Second & 0x3F) ^
                                myHash;

            return headerNumber + ConvertToBase(number, 36);
        }
        private string ConvertToBase(int num, int nbase)
        {
            // Digit alphabet for bases up to 36; a base outside 2 to 36 returns an empty string.
            string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

            // check if we can convert to another base  
            if (nbase < 2 || nbase > chars.Length)
                return "";//default

            int bit;
            string ret = "";

            // Each pass of the division prepends the least significant digit. Example: 100 in base
            // 36 gives 100 % 36 = 28, which is 'S', and num becomes 2.
            while ((num >= nbase))
            {
                bit = num % nbase;
                ret = chars[bit] + ret;
                num /= nbase;
            }

            // The last quotient is below nbase and becomes the leading digit, so 100 ends as "2S"
            // and 0 yields "0"; num must be non-negative for this index to be valid.
            ret = chars[num] + ret;

            return ret;
        }
        // **************************************************************************
        // SetUSBConfig()
        // **************************************************************************
        public void SetUSBConfig(ref UInt16 dataToWrite)
        {
            // The bus-powered bit is set whatever BusPowered holds; SelfPowered adds 0x40, which
            // GetUSBConfig reads back as self powered.
            UInt16 bmAttributes = BUS_POWERED; // Tip that this is recommended.

            if (USB_Config_Descriptor.bmAttributes.RemoteWakeupEnabled)
            {
                bmAttributes |= USB_REMOTE_WAKEUP;
            }

            if (USB_Config_Descriptor.bmAttributes.SelfPowered)
            {
                bmAttributes |= SELF_POWERED;
            }

            // MaxPower is halved into the high byte: odd values round down, values above 511 lose
            // their upper bits in the UInt16 cast, and values above 65535 make Convert.ToUInt16
            // throw. Example: MaxPower 100, bus powered and no wakeup give 0x3280, which
            // GetUSBConfig reads back as 100.
            dataToWrite = (UInt16)((Convert.ToUInt16(USB_Config_Descriptor.MaxPower) / 2) << 8 | bmAttributes);
        }

        public void SetDeviceControl(ref UInt16 dataToWrite)
        {
            // Set bits are ORed into the existing word, but the clear masks 0xFB and 0xF7 are
            // 8-bit, so clearing either bit also zeros the word's upper byte.
            if (USB_Config_Descriptor.IOpullDown)
                dataToWrite = (UInt16)(dataToWrite | PULL_DOWN_IN_USB_SUSPEND);		// Offset 0x17
            else
                dataToWrite = (UInt16)(dataToWrite & 0xFB);	// Offset 0x17 clear the bit

            if (USB_String_Descriptors.SerialNumber_Enabled)
                dataToWrite = (UInt16)(dataToWrite | ENABLE_SERIAL_NUMBER);
            else
                dataToWrite = (UInt16)(dataToWrite & 0xF7);
        }

        public void SetStringDescriptor(String s, ref UInt16[] dataToWrite, ref int addrs, int pointer, bool rdevice)
        {
            int k = 0;
            // Descriptor length in bytes is two per UTF-16 code unit plus the 2-byte header, so
            // "FTDI" gives 10.
            int totalbytes = (s.Length * 2) + 2;

            // Pointer word: the high byte is the descriptor length and the low byte is the byte
            // address addrs * 2, which fits only while addrs is below 128. Example: "FTDI" at
            // addrs 0x0A gives 0x0A14.
            dataToWrite[pointer] = (UInt16)(((totalbytes) << 8) | addrs * 2);
            // rdevice adds 0x80 to the pointer; a low byte of 0x80 or more would carry into the
            // length byte, so with the flag addrs must stay below 64.
            if (rdevice)
                dataToWrite[pointer] += 128;
            // An empty string writes only the pointer word, with length 2, and leaves addrs
            // unchanged.
            if (totalbytes > 2)
            {
                char[] c = s.ToCharArray();
                // The header word follows USB string descriptor form, with type 3 in the high byte
                // and the length in the low byte, as in 0x030A for "FTDI"; it is written without a
                // bounds check, so addrs must be a valid index.
                dataToWrite[addrs++] = (UInt16)(totalbytes | 0x0300);

                int numberOfChar = (totalbytes - 2) / 2;
                do
                {
                    // Characters past the end of dataToWrite are dropped but addrs still advances,
                    // so addrs ends one past the descriptor, ready for the next string. Example:
                    // "FTDI" at 0x0A fills 0x0A to 0x0E and leaves addrs at 0x0F.
                    if (addrs < dataToWrite.Length)
                        dataToWrite[addrs] = c[k];
                    addrs++;
                } while (++k < numberOfChar);
            }
        }

        // **************************************************************************
        // ProgramUSBDescriptors()
        // **************************************************************************

        public Byte ProgramUsbDescriptors(
            FTDI d2xx, 
            string manufacturer,
            string deviceName,
            string serialNumber)
        {
            // Calculate addresses of USB descriptor strings
            UInt32 stringOffsetAddress = 0x0C; // Start address of USB descriptor strings
            // Each string takes one header word plus one word per character, so the next string
            // starts Length + 1 words later, and the pointer words go to addresses 7, 8 and 9.
            // Example: manufacturer "FTDI" at 0x0C ends at 0x10, which puts the device name at
            // 0x11.
            UInt32 deviceNameStringAddress = (UInt32)(stringOffsetAddress + manufacturer.Length + 1);
            UInt32 serialNumberAddress = (UInt32)(deviceNameStringAddress + deviceName.Length + 1);

            // Program USB descriptor EEPROM locations
            byte result = WriteStringDescriptor(d2xx, manufacturer, 7, GetIndexValue(manufacturer, stringOffsetAddress), stringOffsetAddress);

            // These writes must keep this order. GetDataToWrite returns a buffer longer than the
            // descriptor and WriteStringDescriptor writes all of it, so each string's trailing
            // zeros overlap the start of the next string and are overwritten only because that
            // string is written afterwards. Example: "FTDI" writes 11 words, 0x0C to 0x16, across
            // the device name starting at 0x11.
            byte nameResult = WriteStringDescriptor(d2xx, deviceName, 8, GetIndexValue(deviceName, deviceNameStringAddress), deviceNameStringAddress);

            byte serialResult = WriteStringDescriptor(d2xx, serialNumber, 9, GetIndexValue(serialNumber, serialNumberAddress), serialNumberAddress);

            // The first failing WriteStringDescriptor result is returned, else SUCCESS.
            return result != SUCCESS ? result : (nameResult != SUCCESS ? nameResult : serialResult);
        }

        /// <summary>
        /// Writes a pointer word at indexAddress and the descriptor buffer from startValueAddress,
        /// returning INVALID_HANDLE before any write if the driver is not open, and
        /// PROGRAMMING_FAILED if any write fails.
        /// </summary>
        private byte WriteStringDescriptor(
            FTDI d2xx, 
            String s, 
            UInt32 indexAddress,
            UInt16 indexValue,
            UInt32 startValueAddress)
        {
            // Check if connected
            if (!d2xx.IsOpen)
                return INVALID_HANDLE;
            
            byte result = SUCCESS;
            // Write LSB value of index to appropriate location
            if (d2xx.WriteEEPROMLocation(indexAddress, indexValue) != FTDI.FT_STATUS.FT_OK)
                result = PROGRAMMING_FAILED;

            // Get descriptor value to write to device to specify size and type of data string
            UInt16[] dataToWrite = GetDataToWrite(s);

            // Write String Descriptor to device
            for (UInt32 j = 0; j < dataToWrite.Length; j++)
            {
                // Every buffer word is written, including the zero padding past the descriptor's
                // own length.
                if (d2xx.WriteEEPROMLocation(startValueAddress + j, dataToWrite[j]) != FTDI.FT_STATUS.FT_OK)
                    result = PROGRAMMING_FAILED;
            }
            return result;
        }
        // Returns the configuration value of a specific USB descriptor.
        // This value specifies the string data type and the start address of a
        // specific USB descriptors string.
        protected UInt16 GetIndexValue(String s, UInt32 addrs)
        {
            // Same layout as SetStringDescriptor's pointer word, with the 0x80 flag always added.
            // Example: "FTDI" at 0x0C gives (10 << 8) | 0x18 = 0x0A18, plus 0x80 = 0x0A98.
            UInt16 indexValue = (UInt16)(((s.Length * 2) + 2) << 8 | (addrs * 2));
            indexValue += 128;
            return indexValue;
        }

        // Returns an array of words presenting a specific USB descriptor.
        // The generated array, sets the descriptor type, size of data string and
        // the actual data string
        // e.g For the string "ABCD", the array would make the following string:
        // [0x0300 | 10], 'A', 'B', 'C', 'D'
        protected UInt16[] GetDataToWrite(String s)
        {   
            int totalbytes = (s.Length * 2) + 2;
            // The buffer holds totalbytes + 1 words, which is 2n + 3 for n characters, but only n
            // + 1 are filled; the rest stay 0 and are written as well.
            UInt16[] dataToWrite = new UInt16[totalbytes+1];

            //initialize vector to write
            char[] c = s.ToCharArray();
            dataToWrite[0] = (UInt16)(totalbytes | 0x0300);

            for (int z = 0; z < c.Length; z++)
                dataToWrite[z+1] = c[z];
            return dataToWrite;
        }
    }
}
