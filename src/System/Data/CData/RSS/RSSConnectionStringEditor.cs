/*
 * Dialog that edits an RSS connection string through a property grid, optionally starting from a
 * connection already defined in the host. The constructor lays out the controls, configures the
 * grid from an embedded resource and fills a drop-down with existing connections. Load swaps in a
 * builder parsed from the chosen connection, Test opens a connection with the current builder's
 * string, and OK or Cancel close the dialog with the matching result. Callers assign
 * ConnectionStringBuilder before showing the dialog and read it back afterwards.
 */
using System.Windows.Forms;
using System.Collections.Generic;




namespace System.Data.CData.RSS
{
    public class RSSConnectionStringEditor : System.Windows.Forms.Form
    {
        Button bOK;
        Button bCancel;
        /// <summary>
        /// Set only through ConnectionStringBuilder; the Test button reads it, so a caller must
        /// assign it before the dialog is used.
        /// </summary>
        RSSConnectionStringBuilder builder;
        ConnectionPropertyGrid propertyGrid1;
        private Button bTest;
        private Button bLoad;
        private Label existingLabel;
        private ComboBox existingComboBox;

        public RSSConnectionStringEditor(IServiceProvider serviceProvider)
        {
            InitializeComponent();

            LoadCCProperty();
            //设置combox的数据源
            LoadComboBox(serviceProvider);

        }

        /// <summary>
        /// Assigning also rebinds the grid to the new builder, so the grid always shows the most
        /// recently assigned builder, including one set by Load.
        /// </summary>
        public RSSConnectionStringBuilder ConnectionStringBuilder
        {
            get
            {
                return this.builder;
            }
            set
            {
                this.builder = value;
                this.builder.BrowsableConnectionString = false;
                //设置PropertyGrid内容       
                ConnectionPropertyGridBinder.Bind(this.propertyGrid1, this.builder);
            }
        }
        private void LoadCCProperty()
        {
            // The grid is configured from the "ado" entry of the assembly's HierarchyData
            // resources; the cast throws if that entry is not a string.
            string hierarchy = (string)new System.Resources.ResourceManager("HierarchyData", typeof(RSSConnectionStringEditor).Assembly).GetObject("ado");
            propertyGrid1.Oj(hierarchy);
            propertyGrid1.E(false);
        }


        /// <summary>
        /// 获取所有已经存在的连接
        /// </summary>
        private void LoadComboBox(IServiceProvider serviceProvider)
        {


            // Lists the connections registered under this provider name; binding the list as
            // DataSource makes each item a ConnectionInfo, which Load reads back through
            // SelectedItem.
            List<ConnectionInfo> connectioninfos = DesignUtil.GetConnections(serviceProvider, "System.Data.CData.RSS");
            //设置datasource属性
            this.existingComboBox.DataSource = connectioninfos;
            //设置显示名称
            this.existingComboBox.DisplayMember = "ConnectionName";
        }

        private void bLoad_Click(object sender, EventArgs e)
        {
            try
            {
                //获取选项的connectionstring
                ConnectionInfo connectionInfo = this.existingComboBox.SelectedItem as ConnectionInfo;

                if (connectionInfo != null)
                {
                    // Goes through the property setter rather than the field so the grid is
                    // rebound; if the stored string fails to parse, the catch shows the message
                    // and the previous builder stays in place.
                    ConnectionStringBuilder = new RSSConnectionStringBuilder(connectionInfo.ConnectionString);
                }

            }
            catch (Exception ex)
            {

                MessageBox.Show($"Test connection failed. Message: {ex.Message}");
            }
            finally
            {

                this.Enabled = true;
            }

        }

        private void bTest_Click(object sender, EventArgs e)
        {
            try
            {
                // Disabling the form blocks a second click while Open runs; the finally block
                // re-enables it on both success and failure.
                this.Enabled = false;
                using (RSSConnection conn = new RSSConnection(this.builder.ToString()))
                {
                    conn.Open();
                    conn.TestConnection();
                    MessageBox.Show("Test connection succeeded.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Test connection failed. Message: {ex.Message}");
            }
            finally
            {
                this.Enabled = true;
            }
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;
        private static System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(RSSConnectionStringEditor));

        private void InitializeComponent()
        {
            this.existingLabel = new System.Windows.Forms.Label();
            this.existingComboBox = new System.Windows.Forms.ComboBox();
            this.propertyGrid1 = new ConnectionPropertyGrid();
            this.bLoad = new System.Windows.Forms.Button();
            this.bOK = new System.Windows.Forms.Button();
            this.bCancel = new System.Windows.Forms.Button();
            this.bTest = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // propertyGrid1
            // 
            this.propertyGrid1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.propertyGrid1.Location = new System.Drawing.Point(3, 35);
            this.propertyGrid1.Name = "propertyGrid1";
            this.propertyGrid1.Size = new System.Drawing.Size(344, 381);
            this.propertyGrid1.TabIndex = 3;
            // 
            // bLoad
            // 
            this.bLoad.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.bLoad.Location = new System.Drawing.Point(272, 9);
            this.bLoad.Size = new System.Drawing.Size(75, 23);
            this.bLoad.TabIndex = 2;
            this.bLoad.Text = resources.GetString("bLoad.Text");
            this.bLoad.Click += new System.EventHandler(this.bLoad_Click);
            // 
            // existingLabel
            // 
            this.existingLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)));
            this.existingLabel.Location = new System.Drawing.Point(3, 12);
            this.existingLabel.Name = "existingLabel";
            this.existingLabel.Size = new System.Drawing.Size(50, 13);
            this.existingLabel.TabIndex = 0;
            this.existingLabel.Text = resources.GetString("existingLabel.Text");
            // 
            // existingComboBox
            // 
            this.existingComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.existingComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.existingComboBox.Location = new System.Drawing.Point(63, 10);
            this.existingComboBox.Size = new System.Drawing.Size(200, 23);
            this.existingComboBox.TabIndex = 1;
            // 
            // bOK
            // 
            this.bOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.bOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.bOK.Location = new System.Drawing.Point(183, 435);
            this.bOK.Name = "bOK";
            this.bOK.Size = new System.Drawing.Size(75, 23);
            this.bOK.TabIndex = 5;
            this.bOK.Text = resources.GetString("bOK.Text");
            this.bOK.UseVisualStyleBackColor = true;
            // 
            // bCancel
            // 
            this.bCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.bCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.bCancel.Location = new System.Drawing.Point(264, 435);
            this.bCancel.Name = "bCancel";
            this.bCancel.Size = new System.Drawing.Size(75, 23);
            this.bCancel.TabIndex = 6;
            this.bCancel.Text = resources.GetString("bCancel.Text");
            this.bCancel.UseVisualStyleBackColor = true;
            // 
            // bTest
            // 
            this.bTest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.bTest.Location = new System.Drawing.Point(3, 435);
            this.bTest.Name = "bTest";
            this.bTest.Size = new System.Drawing.Size(100, 23);
            this.bTest.TabIndex = 4;
            this.bTest.Text = resources.GetString("bTest.Text");
            this.bTest.UseVisualStyleBackColor = true;
            this.bTest.Click += new System.EventHandler(this.bTest_Click);
            // 
            // RSSConnectionStringEditor
            // 
            this.AcceptButton = this.bOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.bCancel;
            this.ClientSize = new System.Drawing.Size(350, 470);
            this.Controls.Add(this.existingLabel);
            this.Controls.Add(this.existingComboBox);
            this.Controls.Add(this.bCancel);
            this.Controls.Add(this.bOK);
            this.Controls.Add(this.bTest);
            this.Controls.Add(this.bLoad);
            this.Controls.Add(this.propertyGrid1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CData RSS Connection Manager";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = resources.GetString("ConnManagerUIForm.Text");
            this.ResumeLayout(false);

        }
    }
}
