/*
 * Converts between the FT232R's configuration memory, held as an array of 16-bit words, and a
 * settings object that can also be serialized to XML under the FT_EEPROM root. ParseEEPROM decodes
 * the words into hardware flags, vendor and product IDs, signal inversion flags, five CBUS pin
 * functions and descriptor strings. DataEEPROM takes the reverse path, packing those settings into
 * a new word array and passing it to CalculateChecksum. ProgramDevice builds that array and writes
 * it through an open D2XX connection, and ApplyTemplate copies settings from another FT232R. Pin
 * functions are text in the settings but 4-bit codes in memory, translated through the
 * CBUS_SIGNALS table, so both directions depend on ResetCBUS having filled it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace FTD2XX_NET
{
    /// <summary>
    /// This FTDevice Type holds all the Hardware Specific Settings for the FT232R and related Chips (FT234XD)
    /// </summary>
    [XmlRoot("FT_EEPROM")]
    public class FT232R : FTDevice
    {
        #region Constants
        /// <summary>
        /// Written into Chip_Details.Type by three of the four constructors.
        /// </summary>
        public const string DEVICE_TYPE = "FT232R";
        /// <summary>
        /// Product ID that Copy writes when the copied device reports VID_PID 0.
        /// </summary>
        private const string DEFAULT_PID = "6001";

        /// <summary>
        /// Bits to test for Hardware settings
        /// and to invert settings during save
        /// </summary>
        private const ushort EXTERNAL_OSCILLATOR = 0x02;
        /// <summary>
        /// These bits live in word 0. ParseEEPROM reads all three, but DataEEPROM only ever sets
        /// HIGH_CURRENT_IO and LOAD_D2XX_DRIVER, so EXTERNAL_OSCILLATOR always comes out as 0 in a
        /// built image.
        /// </summary>
        private const ushort HIGH_CURRENT_IO = 0x04;
        private const ushort LOAD_D2XX_DRIVER = 0x08;

        /// <summary>
        /// Bits to test for RS232 Signal inversion
        /// and to invert those signals during save
        /// </summary>
        private const ushort INVERT_TXD = 0x0100;       //Invert TXD
        /// <summary>
        /// Each inversion flag is one bit of the high byte of word 5, which ParseEEPROM tests and
        /// DataEEPROM sets with these masks.
        /// </summary>
        private const ushort INVERT_RXD = 0x0200;       //Invert RXD
        private const ushort INVERT_RTS = 0x0400;       //Invert RTS
        private const ushort INVERT_CTS = 0x0800;       //Invert CTS
        private const ushort INVERT_DTR = 0x1000;       //Invert DTR
        private const ushort INVERT_DSR = 0x2000;       //Invert DSR
        private const ushort INVERT_DCD = 0x4000;       //Invert DCD
        private const ushort INVERT_RI = 0x8000;        //Invert RI

        /// <summary>
        /// List of all strings in CBUS EEPROM Settings
        /// Adding and removing items changes the order of Index
        /// </summary>
        private const string CS_TXDEN = "TXDEN";        //0
        /// <summary>
        /// The trailing numbers are the 4-bit codes stored in memory. Pairs such as PWREN#/PWRON#
        /// and BitBang_WR#/BitBang WRn share one code, so both texts encode the same way, but
        /// decoding returns only the one listed first in ResetCBUS.
        /// </summary>
        private const string CS_PWREN = "PWREN#";       //1
        private const string CS_PWRENF = "PWRON#";      //1
        private const string CS_RXLED = "RXLED#";       //2
        private const string CS_TXLED = "TXLED#";       //3
        private const string CS_TXRXLED = "TX&RXLED#";  //4
        private const string CS_TXRXLEDF = "TX&RXLED";  //4
        private const string CS_SLEEP = "SLEEP#";       //5
        private const string CS_CLK48 = "CLK48";        //6
        private const string CS_CLK24 = "CLK24";        //7
        private const string CS_CLK12 = "CLK12";        //8
        private const string CS_CLK6 = "CLK6";          //9
        private const string CS_IOMODE = "I/O MODE";    //10
        private const string CS_BBWR = "BitBang_WR#";   //11
        private const string CS_BBWRF = "BitBang WRn";  //11
        private const string CS_BBRD = "BitBang_RD#";   //12
        private const string CS_BBRDF = "BitBang RDn";  //12
        #endregion

        #region Constructors
        /// <summary>
        /// This is the default constructor.
        /// Used with Load XML, this object will be created with nothing else passed in.
        /// The Load XML method will fill all the values in this object appropriately.
        /// Must have a default constructor or it won't work.
        /// </summary>
        public FT232R() : base()
        {
            this.Chip_Details.Type = DEVICE_TYPE;

            // Fills the lookup table that ParseEEPROM and DataEEPROM need to translate pin
            // functions.
            ResetCBUS();
            this.ChecksumLocation = 0x3F;
        }

        /// <summary>
        /// Constructor with an EEPROM size (the size is fixed at 128 for this device).
        /// </summary>
        /// <param name="eeSize">EEPROM size (ignored)</param>
        public FT232R(int eeSize)
            : base()
        {
            // The eeSize argument is discarded, and the size is always 128 words in the array that
            // DataEEPROM builds.
            EEPROMSize = 128;
            ChecksumLocation = 0x3F;
            ResetCBUS();
        }

        /// <summary>
        /// Constructor for an FT232R device object
        /// </summary>
        public FT232R(FTDevice ft)
            : base()
        {
            this.Chip_Details.Type = DEVICE_TYPE;

            // A null source leaves base defaults in place instead of failing.
            if (ft != null)
            { Copy(ft); }

            // Runs after Copy, so the copied settings never see an empty table being used.
            ResetCBUS();
            this.ChecksumLocation = 0x3F;
        }

        /// <summary>
        /// Completes the FT232R device object with an existing device
        /// </summary>
        /// <param name="d2xx">FTDI connection pre-connected to a device (optional)</param>
        /// <param name="locID">Location Identifier for searching the USB tree</param>
        public FT232R(FTDI d2xx, uint locID)
            : base()
        {
            this.Chip_Details.Type = DEVICE_TYPE;
            // LocationID is assigned before OpenDevice is called.
            LocationID = locID;
            OpenDevice(d2xx); //Gets the Device
            // DataEEPROM allocates this many words, and ProgramDevice passes it as the length to
            // ProgramEEPROM.
            EEPROMSize = 128; //fixed at 128 Bytes
            EEPROMType = EEPROM.TYPE_56;
            this.ChecksumLocation = 0x3F;
            ResetCBUS();
        }

        /// <summary>
        /// Copies ft to this device
        /// </summary>
        /// <param name="ft"></param>
        private void Copy(FTDevice ft)
        {
            CopyDevice(ft);
            // VID_PID 0 is the value ParseEEPROM gives the 0x0403/0x6001 pair, so the product ID
            // is forced back to "6001" to match.
            if (USB_Device_Descriptor.VID_PID == 0)
            { USB_Device_Descriptor.idProduct = DEFAULT_PID; }
        }

        #endregion

        /// <summary>
        /// String Descriptor Length of 0x30 (48) for this device
        /// Means 23-Element Array of data (2-Bytes each) For Strings
        /// 10 Possible Descriptors of 46 Bytes
        ///  2 Bytes Descriptor (Length and Type)
        ///  2 Bytes per Letter 
        /// 23 Letters
        /// </summary>
        [XmlIgnore]
        public override ushort stringDescriptorLength
        {   get{ return 0x30; } }

        #region CBUS Signal List Methods
        /// <summary>
        /// Pairs a 4-bit memory code with one display text. Several texts may share a code, which
        /// makes the mapping many-to-one when encoding.
        /// </summary>
        public struct CBUS
        {
            private int index;
            private string text;

            public int Index
            {
                get { return index; }
                set { index = value; }
            }

            public string Text
            {
                get { return text; }
                set { text = value; }
            }

            public CBUS(int i, string t)
            {
                index = i;
                text = t;
            }
        }

        /// <summary>
        /// These are the choices offered for each pin, and XmlIgnore keeps them out of the XML. In
        /// the C0–C3 lists, each of the first thirteen entries sits at a position equal to its
        /// code. C4's list stops at CLK6, code 9.
        /// </summary>
        [XmlIgnore]
        public List<String> GPIO_C0 = new List<String>() { CS_TXDEN, CS_PWREN, CS_RXLED, CS_TXLED,
            CS_TXRXLED, CS_SLEEP, CS_CLK48, CS_CLK24, CS_CLK12, CS_CLK6, CS_IOMODE, CS_BBWRF, CS_BBRDF, "RXF#" };
        [XmlIgnore]
        public List<String> GPIO_C1 = new List<String>() { CS_TXDEN, CS_PWREN, CS_RXLED, CS_TXLED,
            CS_TXRXLED, CS_SLEEP, CS_CLK48, CS_CLK24, CS_CLK12, CS_CLK6, CS_IOMODE, CS_BBWRF, CS_BBRDF, "TXE#" };
        [XmlIgnore]
        public List<String> GPIO_C2 = new List<String>() { CS_TXDEN, CS_PWREN, CS_RXLED, CS_TXLED,
            CS_TXRXLED, CS_SLEEP, CS_CLK48, CS_CLK24, CS_CLK12, CS_CLK6, CS_IOMODE, CS_BBWRF, CS_BBRDF, "RD#" };
        [XmlIgnore]
        public List<String> GPIO_C3 = new List<String>() { CS_TXDEN, CS_PWREN, CS_RXLED, CS_TXLED,
            CS_TXRXLED, CS_SLEEP, CS_CLK48, CS_CLK24, CS_CLK12, CS_CLK6, CS_IOMODE, CS_BBWRF, CS_BBRDF, "WR#" };
        [XmlIgnore]
        public List<String> GPIO_C4 = new List<String>() { CS_TXDEN, CS_PWREN, CS_RXLED, CS_TXLED,
            CS_TXRXLED, CS_SLEEP, CS_CLK48, CS_CLK24, CS_CLK12, CS_CLK6 };
        /// <summary>
        /// Each call to ResetCBUS appends 17 entries without clearing, and lookups scan from the
        /// start, so the first matching entry decides the result.
        /// </summary>
        private List<CBUS> CBUS_SIGNALS = new List<CBUS>();
        private void ResetCBUS()
        {
            // Entries sharing a code are ordered so that the "#" spelling comes first and wins
            // when SearchIndexCBUS decodes.
            CBUS_SIGNALS.Add(new CBUS(00, CS_TXDEN));          //0
            CBUS_SIGNALS.Add(new CBUS(01, CS_PWREN));          //1
            CBUS_SIGNALS.Add(new CBUS(01, CS_PWRENF));         //1
            CBUS_SIGNALS.Add(new CBUS(02, CS_RXLED));          //2
            CBUS_SIGNALS.Add(new CBUS(03, CS_TXLED));          //3
            CBUS_SIGNALS.Add(new CBUS(04, CS_TXRXLED));        //4
            CBUS_SIGNALS.Add(new CBUS(04, CS_TXRXLEDF));       //4
            CBUS_SIGNALS.Add(new CBUS(05, CS_SLEEP));          //5
            CBUS_SIGNALS.Add(new CBUS(06, CS_CLK48));          //6
            CBUS_SIGNALS.Add(new CBUS(07, CS_CLK24));          //7
            CBUS_SIGNALS.Add(new CBUS(08, CS_CLK12));          //8
            CBUS_SIGNALS.Add(new CBUS(09, CS_CLK6));           //9
            CBUS_SIGNALS.Add(new CBUS(10, CS_IOMODE));         //10
            CBUS_SIGNALS.Add(new CBUS(11, CS_BBWR));           //11
            CBUS_SIGNALS.Add(new CBUS(11, CS_BBWRF));          //11
            CBUS_SIGNALS.Add(new CBUS(12, CS_BBRD));           //12
            CBUS_SIGNALS.Add(new CBUS(12, CS_BBRDF));          //12
        }
        private int SearchTitleCBUS(string title)
        {
            // Linear scan by text. Any text not in the table, including null, falls through to
            // code 0.
            for (int i = 0; i < CBUS_SIGNALS.Count; i++)
            { if (CBUS_SIGNALS[i].Text == title) { return CBUS_SIGNALS[i].Index; } }
            return 0x00;			// Default value for CTS_RTS as well as for CBUS_TXDEN
        }
        private string SearchIndexCBUS(int index)
        {
            // Linear scan by code. Codes 13–15, or any larger value from word 11, decode as
            // "TXDEN".
            for (int i = 0; i < CBUS_SIGNALS.Count; i++)
            { if (CBUS_SIGNALS[i].Index == index) { return CBUS_SIGNALS[i].Text; } }
            return CS_TXDEN;        // Default value for CTS_RTS as well as for CBUS_TXDEN
        }
        #endregion

        /// <summary>
        /// Hardware Specific Data Class for the FT232R Family of Devices
        /// </summary>
        public class FT_Hardware_Specific
        {
            /// <summary>
            /// FT232R Properties to Invert specific RS232 Signals
            /// </summary>
            public class FT_Invert_RS232_Signals
            {
                public bool TXD { get; set; }
                public bool RXD { get; set; }
                public bool RTS { get; set; }
                public bool CTS { get; set; }
                public bool DTR { get; set; }
                public bool DSR { get; set; }
                public bool DCD { get; set; }
                public bool RI { get; set; }
            }

            /// <summary>
            /// List of FT232R CBUS GPIO Controls
            /// </summary>
            public class FT_IO_Controls
            {
                /// <summary>
                /// Every pin defaults to "TXDEN", which encodes as code 0, so an untouched object
                /// writes 0x0000 into words 10 and 11.
                /// </summary>
                private string c0 = CS_TXDEN;
                private string c1 = CS_TXDEN;
                private string c2 = CS_TXDEN;
                private string c3 = CS_TXDEN;
                private string c4 = CS_TXDEN;
                public string C0
                {
                    get { return c0; }
                    set { c0 = value; }
                }
                public string C1
                {
                    get { return c1; }
                    set { c1 = value; }
                }
                public string C2
                {
                    get { return c2; }
                    set { c2 = value; }
                }
                public string C3
                {
                    get { return c3; }
                    set { c3 = value; }
                }
                public string C4
                {
                    get { return c4; }
                    set { c4 = value; }
                }
            }

            public bool HighIO { get; set; }
            public bool D2XX { get; set; }
            public bool ExternalOscillator { get; set; }
            /// <summary>
            /// The setter replaces the whole sub-object. ApplyTemplate instead copies values into
            /// the existing one, so this object never shares inversion or pin objects with the
            /// template.
            /// </summary>
            public FT_Invert_RS232_Signals Invert_RS232_Signals { get { return invert_RS232_SignalsField; } set { invert_RS232_SignalsField = value; } }
            public FT_IO_Controls IO_Controls
            {
                get { return iO_ControlsField; }
                set { iO_ControlsField = value; }
            }

            private FT_Invert_RS232_Signals invert_RS232_SignalsField = new FT_Invert_RS232_Signals();
            private FT_IO_Controls iO_ControlsField = new FT_IO_Controls();
        }
        private FT_Hardware_Specific hardware_specific = new FT_Hardware_Specific();
        /// <summary>
        /// Replacing this object swaps all hardware flags at once, and a null value would make
        /// ParseEEPROM and DataEEPROM throw.
        /// </summary>
        public FT_Hardware_Specific Hardware_Specific
        {
            get { return hardware_specific; }
            set { hardware_specific = value; }
        }

        /// <summary>
        /// Takes a template device and applies all the serial numbers to this Template
        /// </summary>
        /// <param name="obj">Template device to copy Serial Numbers from (any other parameters are ignored, no error is thrown)</param>
        public override bool ApplyTemplate(object obj)
        {
            // A non-FT232R argument becomes null here. The result then depends on applyTemplate,
            // whose false return stops the method before ft is dereferenced.
            FT232R ft = obj as FT232R;
            if (!applyTemplate(ft)) { return false; }

            // The hardware copy runs only after applyTemplate succeeds, so a failed template
            // leaves these fields untouched.
            Hardware_Specific.D2XX = ft.Hardware_Specific.D2XX;
            Hardware_Specific.ExternalOscillator = ft.Hardware_Specific.ExternalOscillator;
            Hardware_Specific.HighIO = ft.Hardware_Specific.HighIO;
            Hardware_Specific.Invert_RS232_Signals.RXD = ft.Hardware_Specific.Invert_RS232_Signals.RXD;
            Hardware_Specific.Invert_RS232_Signals.RTS = ft.Hardware_Specific.Invert_RS232_Signals.RTS;
            Hardware_Specific.Invert_RS232_Signals.RI = ft.Hardware_Specific.Invert_RS232_Signals.RI;
            Hardware_Specific.Invert_RS232_Signals.CTS = ft.Hardware_Specific.Invert_RS232_Signals.CTS;
            Hardware_Specific.Invert_RS232_Signals.DTR = ft.Hardware_Specific.Invert_RS232_Signals.DTR;
            Hardware_Specific.Invert_RS232_Signals.DSR = ft.Hardware_Specific.Invert_RS232_Signals.DSR;
            Hardware_Specific.Invert_RS232_Signals.TXD = ft.Hardware_Specific.Invert_RS232_Signals.TXD;
            Hardware_Specific.Invert_RS232_Signals.DCD = ft.Hardware_Specific.Invert_RS232_Signals.DCD;
            // Pin functions are copied as text, not codes, so a template spelling such as "PWRON#"
            // is kept and still encodes as code 1.
            Hardware_Specific.IO_Controls.C0 = ft.Hardware_Specific.IO_Controls.C0;
            Hardware_Specific.IO_Controls.C1 = ft.Hardware_Specific.IO_Controls.C1;
            Hardware_Specific.IO_Controls.C2 = ft.Hardware_Specific.IO_Controls.C2;
            Hardware_Specific.IO_Controls.C3 = ft.Hardware_Specific.IO_Controls.C3;
            Hardware_Specific.IO_Controls.C4 = ft.Hardware_Specific.IO_Controls.C4;
            return true;
        }

        /// <summary>
        /// Parses an EEPROM Array and fills the FTDevice Object Structure with it's values.
        /// Requires a previously defined FTDevice to fill it with (this function modifies itself to fill the EEPROM Structures)
        /// minimizes object creation and destruction for Connected Chip EEPROM Scanner
        /// </summary>
        /// <param name="dataRead">Data sent from list processor to set up Object</param>
        /// <returns>Success/Failure Bool</returns>
        public override bool ParseEEPROM(ushort[] dataRead)
        {
            // Any exception, such as a short array, ends parsing early. Fields set before it keep
            // their new values, and the method returns false.
            try
            {
                //FT232R Specific Hardware Settings starting at EEPROM Address 0
                Hardware_Specific.HighIO = ((dataRead[0] & HIGH_CURRENT_IO) == HIGH_CURRENT_IO);
                Hardware_Specific.D2XX = ((dataRead[0] & LOAD_D2XX_DRIVER) == LOAD_D2XX_DRIVER);
                Hardware_Specific.ExternalOscillator = ((dataRead[0] & EXTERNAL_OSCILLATOR) == EXTERNAL_OSCILLATOR);

                // IDs are stored as four uppercase hex digits, e.g. word 0x6015 becomes "6015",
                // which DataEEPROM parses back with HexNumber.
                USB_Device_Descriptor.idVendor = dataRead[1].ToString("X4");
                USB_Device_Descriptor.idProduct = dataRead[2].ToString("X4");
                USB_Device_Descriptor.VID_PID = 2;
                if ((dataRead[1] == 0x0403) && (dataRead[2] == 0x6001)) { USB_Device_Descriptor.VID_PID = 0; }
                else if (dataRead[1] == 0x0403) { USB_Device_Descriptor.VID_PID = 1; }

                GetUSBConfig(dataRead[4]);
                // Word 5 also carries the inversion bits read below, so GetDeviceControl and these
                // tests read different bits of the same word.
                GetDeviceControl(dataRead[5]);
                Hardware_Specific.Invert_RS232_Signals.TXD = (dataRead[5] & INVERT_TXD) == INVERT_TXD;
                Hardware_Specific.Invert_RS232_Signals.RXD = (dataRead[5] & INVERT_RXD) == INVERT_RXD;
                Hardware_Specific.Invert_RS232_Signals.RTS = (dataRead[5] & INVERT_RTS) == INVERT_RTS;
                Hardware_Specific.Invert_RS232_Signals.CTS = (dataRead[5] & INVERT_CTS) == INVERT_CTS;
                Hardware_Specific.Invert_RS232_Signals.DTR = (dataRead[5] & INVERT_DTR) == INVERT_DTR;
                Hardware_Specific.Invert_RS232_Signals.DSR = (dataRead[5] & INVERT_DSR) == INVERT_DSR;
                Hardware_Specific.Invert_RS232_Signals.DCD = (dataRead[5] & INVERT_DCD) == INVERT_DCD;
                Hardware_Specific.Invert_RS232_Signals.RI = (dataRead[5] & INVERT_RI) == INVERT_RI;

                // The inner ushort cast drops bits shifted past bit 15, isolating one nibble. For
                // word 0x4321, C0: 0x4321 << 12 becomes 0x1000 after the cast, then >> 12 gives 1,
                // which decodes as "PWREN#". C1 gives 2 ("RXLED#"), C2 gives 3 ("TXLED#"), and C3
                // gives 4 ("TX&RXLED#").
                Hardware_Specific.IO_Controls.C0 = SearchIndexCBUS((ushort)((ushort)(dataRead[10] << 12) >> 12));
                Hardware_Specific.IO_Controls.C1 = SearchIndexCBUS((ushort)((ushort)(dataRead[10] << 8) >> 12));
                Hardware_Specific.IO_Controls.C2 = SearchIndexCBUS((ushort)((ushort)(dataRead[10] << 4) >> 12));
                Hardware_Specific.IO_Controls.C3 = SearchIndexCBUS((ushort)(dataRead[10] >> 12));
                // C4 uses the whole of word 11, not a nibble.
                Hardware_Specific.IO_Controls.C4 = SearchIndexCBUS(dataRead[11]);

                int d = 0;
                // Strings are read in sequence starting at word 12. Each call returns, through d,
                // the position where the next string starts, so this order must match the write
                // order in DataEEPROM.
                USB_String_Descriptors.Manufacturer = GetStringDescriptor(12, dataRead, ref d);
                USB_String_Descriptors.Product_Description = GetStringDescriptor(d, dataRead, ref d);
                USB_String_Descriptors.SerialNumber = GetStringDescriptor(d, dataRead, ref d);
                USB_String_Descriptors.SerialNumberPrefix = GetSerialNumberPrefix();
            }
            catch (Exception) { return false; /* Index was outside the bounds of the array, or something equally silly - just get out */ }
            return true;
        }

        /// <summary>
        /// Takes the current Object Structures and compiles them into an EEPROM array with a calculated checksum.
        /// </summary>
        /// <returns>EEPROM Array with proper values from everything in FTDevice Properties</returns>
        public override ushort[] DataEEPROM(bool check)
        {
            // The array is newly allocated, so words 6–9 and any word not written below stay 0.
            ushort[] data = new ushort[EEPROMSize];


            //FT232R Specific Hardware Settings starting at EEPROM Address 0
            ushort eeHardware = 0x4000;
            if (Hardware_Specific.HighIO) { eeHardware |= HIGH_CURRENT_IO; }
            if (Hardware_Specific.D2XX) { eeHardware |= LOAD_D2XX_DRIVER; }
            //FT232R/FT234XD External Oscillator always grounded
            data[0] = (ushort)(eeHardware & 0xFFFD); //Clears Any External Register Set
            // int.Parse throws on text that is not hex, and nothing here catches it. The ushort
            // cast keeps only the low 16 bits.
            data[1] = (ushort)int.Parse(USB_Device_Descriptor.idVendor, System.Globalization.NumberStyles.HexNumber);
            data[2] = (ushort)int.Parse(USB_Device_Descriptor.idProduct, System.Globalization.NumberStyles.HexNumber);
            data[3] = 0x0600;

            SetUSBConfig(ref data[4]);

            ushort eeDeviceCtl = 0x0000;
            // SetDeviceControl fills its share of word 5 before the inversion bits are ORed in, so
            // each flag only adds a bit. For example, TXD and RI add 0x0100 | 0x8000 = 0x8100.
            SetDeviceControl(ref eeDeviceCtl);

            if (Hardware_Specific.Invert_RS232_Signals.TXD) { eeDeviceCtl |= INVERT_TXD; }
            if (Hardware_Specific.Invert_RS232_Signals.RXD) { eeDeviceCtl |= INVERT_RXD; }
            if (Hardware_Specific.Invert_RS232_Signals.RTS) { eeDeviceCtl |= INVERT_RTS; }
            if (Hardware_Specific.Invert_RS232_Signals.CTS) { eeDeviceCtl |= INVERT_CTS; }
            if (Hardware_Specific.Invert_RS232_Signals.DTR) { eeDeviceCtl |= INVERT_DTR; }
            if (Hardware_Specific.Invert_RS232_Signals.DSR) { eeDeviceCtl |= INVERT_DSR; }
            if (Hardware_Specific.Invert_RS232_Signals.DCD) { eeDeviceCtl |= INVERT_DCD; }
            if (Hardware_Specific.Invert_RS232_Signals.RI) { eeDeviceCtl |= INVERT_RI; }

            data[5] = eeDeviceCtl;

            try
            {
                // Packs C0 into the lowest nibble up to C3 into the highest. PWREN#, RXLED#,
                // TXLED# and TX&RXLED# give 0x4321, which ParseEEPROM decodes back to the same
                // texts. Codes never exceed 12, so nibbles do not overlap.
                data[10] = (ushort)(SearchTitleCBUS(Hardware_Specific.IO_Controls.C0) |
                 (SearchTitleCBUS(Hardware_Specific.IO_Controls.C1) << 4) |
                 (SearchTitleCBUS(Hardware_Specific.IO_Controls.C2) << 8) |
                 (SearchTitleCBUS(Hardware_Specific.IO_Controls.C3) << 12));

                // This catch only matters if the array has fewer than 12 words. Lookups themselves
                // fall back to 0 instead of throwing.
                data[11] = (ushort)SearchTitleCBUS(Hardware_Specific.IO_Controls.C4);
            }
            catch { /* Something went wrong with the IO Controls, like not enough in the Array? */}

            /// <summary>
            /// Data 0x0C Onward:
            /// Strings and USB Descriptors
            /// </summary>

            int a = 12;

            // Writes in the same order ParseEEPROM reads: manufacturer, product, then serial
            // number. Each call advances a past the string just written.
            SetStringDescriptor(USB_String_Descriptors.Manufacturer, ref data, ref a, 7, true);
            SetStringDescriptor(USB_String_Descriptors.Product_Description, ref data, ref a, 8, true);
            // With the serial number disabled, no serial descriptor is written after the product
            // string.
            if(USB_String_Descriptors.SerialNumber_Enabled)
            { SetStringDescriptor(USB_String_Descriptors.SerialNumber, ref data, ref a, 9, true); }

            /// <summary>
            /// Last Two Bytes are Checksum
            /// </summary>

            CalculateChecksum(data);
            
            return data;
        }

        /// <summary>
        /// Reports that this device type is never erased before programming.
        /// </summary>
        public override bool isErasable() { return false; }

        /// <summary>
        /// Programs the D2XX Driver Device with the EEPROM values from this object (based on the template pattern - FTDevice)
        /// </summary>
        /// <returns>Zero (Non Fatal) Error Codes</returns>
        public override byte ProgramDevice(FTDI d2xx)
        {
            // The image is built before the connection is checked, so bad ID text throws here even
            // when no device is open.
            ushort[] eeData = DataEEPROM(true);

            //Single reads only
            byte currentLatencyTimer = 0; //store
            // Return codes: INVALID_HANDLE if the connection is closed, INVALID_DATA if the vendor
            // or product word is 0, PROGRAMMING_FAILED if the memory write fails, else SUCCESS.
            if (!d2xx.IsOpen) { return INVALID_HANDLE; } //Device Disappeared, quick kick out
            if ((eeData[1] == 0) || (eeData[2] == 0)) { return INVALID_DATA; } //Need to at least have an identifier written
            
            d2xx.GetLatency(ref currentLatencyTimer);
            d2xx.SetLatency(119);

            // The EEPROMSize passed here matches the length of eeData, since DataEEPROM allocated
            // the array with it.
            bool eeResult = ProgramEEPROM(d2xx, eeData, EEPROMSize);

            d2xx.SetLatency(currentLatencyTimer);

            if (!eeResult)
            { return PROGRAMMING_FAILED; }

            return SUCCESS;
        }
    }
}
