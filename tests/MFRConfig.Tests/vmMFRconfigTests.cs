/*
 * Checks vmMFRconfig from outside: its factory defaults, the flags its setters derive for the
 * view, and the binary record it exchanges with the device. ToBlob and FromBlob are non-public, so
 * the helpers reach them by reflection. Edited builds a model with many changed values, and
 * AssertSameSettings compares every publicly settable property to show that a round trip through
 * the record, or through a share link, keeps them. The culture test resets the shared strings
 * culture in a finally block so the other tests see the default.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Xunit;

namespace MFRConfig.Tests
{
    public class vmMFRconfigTests
    {
        private static byte[] ToBlob(vmMFRconfig vm)
        {
            // The lookup asks only for non-public methods, so if ToBlob became public it would
            // return null and the call would throw.
            return (byte[])typeof(vmMFRconfig).GetMethod("ToBlob", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(vm, null);
        }

        private static void FromBlob(vmMFRconfig vm, byte[] data)
        {
            typeof(vmMFRconfig).GetMethod("FromBlob", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(vm, new object[] { data });
        }

        /// <summary>
        /// Sets integers, doubles and a uint counter, so a round trip that drops a field fails
        /// whenever that field's new-model value differs.
        /// </summary>
        private static vmMFRconfig Edited()
        {
            var vm = new vmMFRconfig();
            vm.Device_id = 1234;
            vm.Connector = 2;
            vm.R_type = 2;
            vm.In1_funktion = 4;
            vm.In2_funktion = 3;
            vm.Measure_range = 0;
            vm.In1_threshold_value_on_range1 = 10.5;
            vm.In2_threshold_value_off_range2 = 20.0;
            vm.In1_counter_value_up = 1000;
            vm.In1_counter_value_down = 800;
            vm.In1_pwm_value_up = 80;
            vm.Debounce2 = 25;
            vm.Out1_funktion = 5;
            vm.Out1_output_funktion = 1;
            vm.Out1_delay = 2.3;
            vm.Out1_impulses_on = 7;
            vm.Out1_impulse_time_off_low = 0.7;
            vm.Rw_protection = 1;
            return vm;
        }

        private static void AssertSameSettings(vmMFRconfig expected, vmMFRconfig actual)
        {
            // GetSetMethod without arguments finds only public setters, so derived read-only flags
            // are skipped; OutputText is left out as well.
            foreach (var p in typeof(vmMFRconfig).GetProperties().Where(p => p.GetSetMethod() != null && p.Name != "OutputText"))
            {
                object e = p.GetValue(expected), a = p.GetValue(actual);
                // Doubles pass within 1e-9, so small rounding on the way through the record does
                // not fail; other values use Equals, which compares boxed numbers by value and
                // type.
                Assert.True(e is double ? Math.Abs((double)e - (double)a) < 1e-9 : Equals(e, a), p.Name + ": " + e + " != " + a);
            }
        }

        [Fact]
        public void NewModelHoldsFactoryDefaultsAndTheirFlags()
        {
            var vm = new vmMFRconfig();
            Assert.Equal(47, vm.Device_id);
            Assert.Equal(2, vm.Z_type);
            Assert.Equal(2, vm.Out1_funktion);
            Assert.Equal(12.0, vm.In1_threshold_value_on_range1);
            Assert.Equal(18.0, vm.In2_threshold_value_off_range2);
            Assert.Equal(500u, vm.In1_counter_value_up);
            Assert.True(vm.TaskDone);
            Assert.True(vm.Input2Possible && vm.HasInput1 && vm.HasInput2);
            Assert.True(vm.Digital1 && vm.Digital2);
            Assert.False(vm.Analog1 || vm.Analog2 || vm.Freq1 || vm.PWM1 || vm.PWMorFreq1);
            Assert.True(vm.MeasureRange1);
            Assert.False(vm.MeasureRange2);
            Assert.False(vm.HasImpulse);
        }

        [Fact]
        public void ZType1ForcesOutputToInput1UnlessSetpointSwitching()
        {
            var vm = new vmMFRconfig();
            // Switching to Z_type 1 resets the default output function 2 to 0 and removes input 2.
            vm.Z_type = 1;
            Assert.Equal(0, vm.Out1_funktion);
            Assert.False(vm.Input2Possible || vm.HasInput2);

            // Output function 9 survives the switch to Z_type 1, unlike the default 2 above.
            vm.Z_type = 2;
            vm.Out1_funktion = 9;
            vm.Z_type = 1;
            Assert.Equal(9, vm.Out1_funktion);

            // With output function 1, only input 2 is in use.
            vm.Z_type = 2;
            vm.Out1_funktion = 1;
            Assert.True(vm.HasInput2);
            Assert.False(vm.HasInput1);
        }

        /// <summary>
        /// Each row sets both inputs to one function: 1 expects digital, 3 analog, 5 frequency, 6
        /// PWM and 8 none of them. Input 2 is checked only for the digital and analog flags.
        /// </summary>
        [Theory]
        [InlineData(1, true, false, false, false)]
        [InlineData(3, false, true, false, false)]
        [InlineData(5, false, false, true, false)]
        [InlineData(6, false, false, false, true)]
        [InlineData(8, false, false, false, false)]
        public void InputFunctionsComeInPairs(byte funktion, bool digital, bool analog, bool freq, bool pwm)
        {
            var vm = new vmMFRconfig();
            vm.In1_funktion = funktion;
            vm.In2_funktion = funktion;
            Assert.Equal(new[] { digital, analog, freq, pwm, freq || pwm }, new[] { vm.Digital1, vm.Analog1, vm.Freq1, vm.PWM1, vm.PWMorFreq1 });
            Assert.Equal(new[] { digital, analog }, new[] { vm.Digital2, vm.Analog2 });
        }

        [Fact]
        public void MeasureRangeAndOutputFunctionSetTheirFlags()
        {
            var vm = new vmMFRconfig();
            // Range 0 sets both flags, while range 2 sets only the second.
            vm.Measure_range = 0;
            Assert.True(vm.MeasureRange1 && vm.MeasureRange2);
            vm.Measure_range = 2;
            Assert.False(vm.MeasureRange1);
            Assert.True(vm.MeasureRange2);

            vm.Out1_output_funktion = 3;
            Assert.True(vm.HasImpulse);
            vm.Out1_output_funktion = 0;
            Assert.False(vm.HasImpulse);
        }

        [Fact]
        public void RecordHoldsTheDeviceLayout()
        {
            // The default model gives a 55-byte record with the device id 47 as a 16-bit value at
            // byte 0 and fixed values at bytes 9, 13 and 25, read in the machine's byte order.
            byte[] blob = ToBlob(new vmMFRconfig());
            Assert.Equal(55, blob.Length);
            Assert.Equal(47, BitConverter.ToUInt16(blob, 0));
            Assert.Equal(3344, BitConverter.ToUInt16(blob, 9));
            Assert.Equal(3344, BitConverter.ToUInt16(blob, 13));
            Assert.Equal(40000, BitConverter.ToUInt16(blob, 25));
        }

        [Fact]
        public void SavedRecordOpensWithTheSameSettings()
        {
            var saved = Edited();
            var opened = new vmMFRconfig();
            FromBlob(opened, ToBlob(saved));
            AssertSameSettings(saved, opened);
        }

        [Fact]
        public void ShortRecordLeavesTheSettingsAsTheyWere()
        {
            var vm = new vmMFRconfig();
            // Only 30 of the 55 bytes arrive, and the whole record is expected to be ignored, so
            // even the device id at byte 0 stays 47.
            FromBlob(vm, ToBlob(Edited()).Take(30).ToArray());
            Assert.Equal(47, vm.Device_id);
            Assert.Equal(12.0, vm.In1_threshold_value_on_range1);
            Assert.Equal(500u, vm.In1_counter_value_up);
        }

        [Fact]
        public void ShareLinkLoadsTheSameSettings()
        {
            var shared = Edited();
            // normalize first fits the record to 55 bytes. The Base64 text is escaped because its
            // +, / and = are not safe in a query.
            string link = res.strings.web_url + Uri.EscapeDataString(Convert.ToBase64String(MFR_common.MFR_common.normalize(ToBlob(shared))));

            var loaded = new vmMFRconfig();
            // Uri.Query keeps the leading '?', which is trimmed before unescaping. This assumes
            // web_url ends with '?', so that the whole query is the Base64 text.
            string base64 = Uri.UnescapeDataString(new Uri(link).Query.TrimStart(new char[] { '?' }));
            FromBlob(loaded, MFR_common.MFR_common.normalize(Convert.FromBase64String(base64)));
            AssertSameSettings(shared, loaded);
        }

        [Fact]
        public void NormalizeCutsOrFillsToTheRecordLength()
        {
            // Bytes 1 to 60 are cut to their first 55, and the 2-byte array is padded with 53
            // zeros up to 55.
            byte[] longer = Enumerable.Range(1, 60).Select(i => (byte)i).ToArray();
            Assert.Equal(longer.Take(55), MFR_common.MFR_common.normalize(longer));
            Assert.Equal(new byte[] { 9, 8 }.Concat(new byte[53]), MFR_common.MFR_common.normalize(new byte[] { 9, 8 }));
        }

        [Fact]
        public void StringsFollowTheChosenCulture()
        {
            try
            {
                // The chosen culture decides the text: English gives the English string, and the
                // invariant culture gives the German one.
                res.strings.Culture = new CultureInfo("en");
                Assert.Equal("Read MFR device", res.strings.mfr_read);
                res.strings.Culture = CultureInfo.InvariantCulture;
                Assert.Equal("MFR-Gerät auslesen", res.strings.mfr_read);
            }
            finally
            {
                // Null returns lookup to the current UI culture, so later tests are unaffected.
                res.strings.Culture = null;
            }
        }
    }
}
