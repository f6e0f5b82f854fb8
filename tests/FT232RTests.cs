/*
 * Checks FT232R's EEPROM handling: building a word image from its settings and parsing it back,
 * programming that image into a device opened through the FTDI stub and reading it back, copying
 * from templates, and generating XML, serial numbers and titles. The device tests set
 * FTD2XX_DEVICES themselves and each uses its own serial. The stub keeps each serial's EEPROM for
 * the whole process, so this stops one test's writes from reaching another.
 */
using System;
using FTD2XX_NET;
using Xunit;

namespace Tests
{
    public class FT232RTests
    {
        /// <summary>
        /// Sets values in every descriptor group, several of them different from the defaults. A
        /// field that a round trip drops or resets then shows up as a failed assertion.
        /// </summary>
        private static FT232R Configured()
        {
            var ft = new FT232R();
            ft.USB_String_Descriptors.Manufacturer = "Maker";
            ft.USB_String_Descriptors.Product_Description = "lorvaVia";
            ft.USB_String_Descriptors.SerialNumber = "LV000001";
            ft.USB_Device_Descriptor.idProduct = "6015";
            ft.USB_Device_Descriptor.VID_PID = 1;
            ft.USB_Config_Descriptor.MaxPower = 90;
            ft.USB_Config_Descriptor.IOpullDown = true;
            ft.USB_Config_Descriptor.bmAttributes.SelfPowered = true;
            ft.USB_Config_Descriptor.bmAttributes.RemoteWakeupEnabled = true;
            ft.Hardware_Specific.HighIO = true;
            ft.Hardware_Specific.D2XX = true;
            ft.Hardware_Specific.Invert_RS232_Signals.TXD = true;
            ft.Hardware_Specific.Invert_RS232_Signals.RI = true;
            ft.Hardware_Specific.IO_Controls.C0 = "PWREN#";
            ft.Hardware_Specific.IO_Controls.C1 = "RXLED#";
            ft.Hardware_Specific.IO_Controls.C2 = "TXLED#";
            ft.Hardware_Specific.IO_Controls.C3 = "TX&RXLED#";
            ft.Hardware_Specific.IO_Controls.C4 = "SLEEP#";
            return ft;
        }

        [Fact]
        public void EEPROMImage_SurvivesParseAndRebuild()
        {
            // DataEEPROM(true) turns the settings into words; parsing them into a fresh object and
            // rebuilding must give back exactly the same words.
            ushort[] image = Configured().DataEEPROM(true);
            var parsed = new FT232R();

            Assert.True(parsed.ParseEEPROM(image));

            Assert.Equal(image, parsed.DataEEPROM(true));
            // Pins one word to a fixed value, so a change in the image layout fails here even when
            // building and parsing still agree with each other.
            Assert.Equal(0x4321, image[10]);
            Assert.Equal("Maker", parsed.USB_String_Descriptors.Manufacturer);
            Assert.Equal("lorvaVia", parsed.USB_String_Descriptors.Product_Description);
            Assert.Equal("LV000001", parsed.USB_String_Descriptors.SerialNumber);
            // The prefix was never set; the parser is expected to take it from the serial number,
            // so "LV000001" gives "LV".
            Assert.Equal("LV", parsed.USB_String_Descriptors.SerialNumberPrefix);
            Assert.Equal("6015", parsed.USB_Device_Descriptor.idProduct);
            Assert.Equal(1, parsed.USB_Device_Descriptor.VID_PID);
            Assert.Equal(90u, parsed.USB_Config_Descriptor.MaxPower);
            Assert.True(parsed.USB_Config_Descriptor.IOpullDown);
            Assert.True(parsed.USB_Config_Descriptor.bmAttributes.SelfPowered);
            Assert.True(parsed.USB_Config_Descriptor.bmAttributes.RemoteWakeupEnabled);
            Assert.True(parsed.Hardware_Specific.HighIO && parsed.Hardware_Specific.D2XX);
            Assert.True(parsed.Hardware_Specific.Invert_RS232_Signals.TXD && parsed.Hardware_Specific.Invert_RS232_Signals.RI);
            // RXD was not set in Configured, so this shows that inversion flags are read one by
            // one and not all set together.
            Assert.False(parsed.Hardware_Specific.Invert_RS232_Signals.RXD);
            Assert.Equal("TX&RXLED#", parsed.Hardware_Specific.IO_Controls.C3);
            Assert.Equal("SLEEP#", parsed.Hardware_Specific.IO_Controls.C4);

            // An object made with a size argument of 128 must parse and rebuild the same image as
            // the default one.
            var sized = new FT232R(128);
            Assert.True(sized.ParseEEPROM(image));
            Assert.Equal(image, sized.DataEEPROM(true));
        }

        [Fact]
        public void EEPROMImage_WithoutSerialNumber_LeavesItOut()
        {
            var ft = Configured();
            ft.USB_String_Descriptors.SerialNumber_Enabled = false;
            var parsed = new FT232R();

            // With the serial number turned off, it must come back empty and the product
            // description must still be read correctly.
            parsed.ParseEEPROM(ft.DataEEPROM(true));

            Assert.False(parsed.USB_String_Descriptors.SerialNumber_Enabled);
            Assert.Equal("", parsed.USB_String_Descriptors.SerialNumber);
            Assert.Equal("lorvaVia", parsed.USB_String_Descriptors.Product_Description);
        }

        [Fact]
        public void ProgramDevice_WritesImageToOpenedDevice()
        {
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "OTHER8:Other:BM;PROG8:lorvaVia:232R");
            var d2xx = new FTDI();
            // The IsOpen check shows that this constructor opens a device on the given FTDI
            // handle.
            var ft = new FT232R(d2xx, 2);
            Assert.True(d2xx.IsOpen);

            // The stub's EEPROM has 128 words. After word 0 is set to 0 below, the size reported
            // is 0, so the size found depends on what the EEPROM holds.
            Assert.Equal(0x80u, ft.getEEPROMSize(d2xx, 0));
            var source = Configured();
            ft.applyTemplate(source);
            // A result of 0 means success; below, the test expects 1 for a handle with no open
            // device and, in the next test, 7 for a zero vendor ID.
            Assert.Equal(0, ft.ProgramDevice(d2xx));

            ushort[] expected = ft.DataEEPROM(true);
            // Every word read back from the stub must equal the rebuilt image.
            for (uint i = 0; i < expected.Length; i++)
            {
                ushort word = 0;
                d2xx.ReadEEPROMLocation(i, ref word);
                Assert.Equal(expected[i], word);
            }

            d2xx.WriteEEPROMLocation(0, 0);
            Assert.Equal(0u, ft.getEEPROMSize(d2xx, 0));
            ushort vendor = 0;
            // The size probe must leave the rest of the programmed image as it was, as word 1
            // shows.
            d2xx.ReadEEPROMLocation(1, ref vendor);
            Assert.Equal(expected[1], vendor);

            var missing = new FTDI();
            // Only two devices are listed, so 9 matches none and the handle stays closed.
            new FT232R(missing, 9);
            Assert.False(missing.IsOpen);
            Assert.Equal(1, ft.ProgramDevice(missing));
        }

        [Fact]
        public void ProgramDevice_RefusesImageWithoutIdentifier()
        {
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "ZERO8:lorvaVia:232R");
            var d2xx = new FTDI();
            var ft = new FT232R(d2xx, 1);
            ft.USB_Device_Descriptor.idVendor = "0";

            Assert.Equal(7, ft.ProgramDevice(d2xx));
        }

        [Fact]
        public void ProgramUsbDescriptors_WritesPointersAndStrings()
        {
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "USB8:lorvaVia:232R");
            var d2xx = new FTDI();
            var ft = new FT232R(d2xx, 1);

            Assert.Equal(FTDevice.SUCCESS, ft.ProgramUsbDescriptors(d2xx, "FTDI", "lorvaVia", "LV1"));

            ushort[] words = new ushort[0x20];
            for (uint i = 0; i < words.Length; i++)
            {
                d2xx.ReadEEPROMLocation(i, ref words[i]);
            }
            // Word 7 is pinned to a fixed value that ProgramUsbDescriptors must write.
            Assert.Equal(0x0A98, words[7]);
            var read = new FT232R();
            int next = 0;
            // The strings start at word 0x0C. Each GetStringDescriptor call returns one string and
            // sets next to where the following one begins, so the three strings must lie one after
            // another in the order given.
            Assert.Equal("FTDI", read.GetStringDescriptor(0x0C, words, ref next));
            Assert.Equal("lorvaVia", read.GetStringDescriptor(next, words, ref next));
            Assert.Equal("LV1", read.GetStringDescriptor(next, words, ref next));
        }

        [Fact]
        public void Templates_CarrySettingsOver_OnlyBetweenSameChips()
        {
            var template = Configured();

            var copy = new FT232R(template);
            // A copy built from another FT232R is marked as a template and carries its settings,
            // but is expected to refuse to open a device.
            Assert.True(copy.isTemplate);
            Assert.Equal("Maker", copy.USB_String_Descriptors.Manufacturer);
            Assert.Equal("LV000001", copy.USB_String_Descriptors.SerialNumber);
            Assert.Equal("6015", copy.USB_Device_Descriptor.idProduct);
            Assert.Equal(90u, copy.USB_Config_Descriptor.MaxPower);
            Assert.False(copy.OpenDevice(new FTDI()));

            var target = new FT232R();
            Assert.True(target.ApplyTemplate(template));
            Assert.Equal(template.DataEEPROM(true), target.DataEEPROM(true));

            var other = new FT232R();
            // A plain FTDevice is refused, and the target keeps its default manufacturer "FTDI".
            Assert.False(other.applyTemplate(new FTDevice()));
            Assert.Equal("FTDI", other.USB_String_Descriptors.Manufacturer);
        }

        [Fact]
        public void XmlSerialNumberTitleAndLengths()
        {
            var ft = Configured();

            Assert.True(ft.GenerateXML());
            Assert.Equal("FT_EEPROM", ft.XMLDocument.DocumentElement.Name);
            Assert.Equal("Maker", ft.XMLDocument.SelectSingleNode("//USB_String_Descriptors/Manufacturer").InnerText);
            Assert.Equal("SLEEP#", ft.XMLDocument.SelectSingleNode("//Hardware_Specific/IO_Controls/C4").InnerText);

            ft.USB_String_Descriptors.SerialNumberPrefix = "LV";
            // With a prefix, the generated serial must be that prefix followed by digits or
            // capital letters; with an empty prefix, it is expected to start with "FT".
            Assert.Matches("^LV[0-9A-Z]+$", ft.generateSerialNumber());
            ft.USB_String_Descriptors.SerialNumberPrefix = "";
            Assert.StartsWith("FT", ft.generateSerialNumber());

            ft.LocationID = 0x1A;
            ft.SetDeviceTitle(2);
            // For example, LocationID 0x1A and device 2 give "Device: 2 [Loc ID:0x1A]".
            Assert.Equal("Device: 2 [Loc ID:0x1A]", ft.DeviceTitle);

            Assert.True(ft.CheckStringLengths());
            ft.USB_String_Descriptors.Product_Description = new string('x', 40);
            // A 40-character product description is too long, while Configured's strings all pass.
            Assert.False(ft.CheckStringLengths());
        }
    }
}
