/*
 * Builds the site's search form without a web request: a Default page gets its control and
 * address-format configurations from the sample XML files through private fields, CreateFormPanel
 * is invoked by reflection and the control tree is flattened depth-first. The fields panel of the
 * field container is collected separately and appended after the form's own controls. The single
 * test then checks the text boxes' order and flags, the autocomplete target, tabs, grids and the
 * UK address-transfer mappings.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using AjaxControlToolkit;
using lanvaTro2Site;
using Xunit;
using zalviRen;

namespace Tests.lanvaTro2Site
{
    /// <summary>The page's form, built as OnInit builds it, from the site's sample configuration files.</summary>
    public class FormTests
    {
        private static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        private static string SiteFolder()
        {
            DirectoryInfo folder = new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test output folder to the one holding Backend.sln; if none is
            // found, Parent turns null at the root and the loop throws.
            while (!File.Exists(Path.Combine(folder.FullName, "Backend.sln")))
                folder = folder.Parent;
            return Path.Combine(folder.FullName, "009_lanvaTro2Service", "src", "lanvaTro2Site");
        }

        private static List<Control> BuildForm()
        {
            Default page = new Default();
            string config = Path.Combine(SiteFolder(), "config");
            ControlConfiguration controlConfig = new ControlConfiguration(Path.Combine(config, "ControlConfiguration.xml"));
            // ErrorMessage is the assert message, so an unreadable configuration file fails with
            // the parser's reason.
            Assert.True(controlConfig.ConfigurationStatus, controlConfig.ErrorMessage);
            // The page's private configuration fields are filled directly, ahead of the
            // CreateFormPanel call.
            typeof(Default).GetField("m_controlConfig", Private).SetValue(page, controlConfig);
            typeof(Default).GetField("m_addressFormatConfiguration", Private).SetValue(page, new AddressFormatConfiguration(Path.Combine(config, "AddressFormatConfiguration.xml")));

            Control form = (Control)typeof(Default).GetMethod("CreateFormPanel", Private).Invoke(page, null);
            List<Control> controls = new List<Control>();
            Collect(form, controls);
            // The field container adds its fields panel to its children only at OnInit.
            Collect(((FIWFieldContainer)typeof(Default).GetField("m_fieldContainer", Private).GetValue(page)).FieldsContainer, controls);
            return controls;
        }

        private static void Collect(Control parent, List<Control> controls)
        {
            // Pre-order: each control is added before its children, so list order follows the tree
            // and the text-box order asserted below depends on it.
            foreach (Control c in parent.Controls)
            {
                controls.Add(c);
                Collect(c, controls);
            }
        }

        [Fact]
        public void SampleConfigurationBuildsTheSearchForm()
        {
            List<Control> controls = BuildForm();

            List<FIWTextBox> boxes = controls.OfType<FIWTextBox>().ToList();
            // The MatchITField of each of the ten boxes, in tree order.
            Assert.Equal(new[] { "FullName", "Organization", "Email", "Telephone", "FlatNo", "Address1", "Address2", "Town", "Region", "Zip" },
                         boxes.Select(b => b.MatchITField.ToString()));
            FIWTextBox zip = boxes.Single(b => b.ID == "FIWTextBoxZip");
            // Only the zip box is expected to post back with live address and live matching; the
            // email box does not post back.
            Assert.True(zip.AutoPostBack && zip.LiveAddress && zip.LiveMatching);
            Assert.False(boxes.Single(b => b.ID == "FIWTextBoxEmail").AutoPostBack);
            Assert.Equal("FIWTextBoxAddress1", controls.OfType<AutoCompleteExtender>().Single().TargetControlID);

            Assert.Equal("United Kingdom", controls.OfType<FIWAddressingServiceSelector>().Single().Country);
            Assert.True(controls.OfType<FIWButton>().Single(b => b.ID == "FIWButtonDelete").Visible);
            Assert.Equal(new[] { "Contacts", "Accounts" }, controls.OfType<TabPanel>().Select(t => t.HeaderText));
            Assert.Equal(2, controls.OfType<FIWResultsGrid>().Count());
            Assert.Equal(2, controls.OfType<FIWTabRecordCount>().Count());

            // The ID embeds the country name with its space, "United Kingdom".
            HiddenField mappings = controls.OfType<HiddenField>().Single(h => h.ID == "hfUnited KingdomAddressTransferMappings");
            // Entries are joined by '#', each a control ID, '$' and its address fields separated
            // by spaces: Address1 takes BuildingName, BuildingNumber and Street.
            Assert.StartsWith("FIWTextBoxFlatNo$SubBuilding#FIWTextBoxAddress1$BuildingName BuildingNumber Street#", mappings.Value);
            Assert.Contains(controls.OfType<FIWAddressTransferField>(), f => f.ID == "FIWAddressTransferFieldAmbigList");
        }
    }
}
