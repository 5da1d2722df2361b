/*
 * Modal form that collects SQL Server name, user, password and database name, tests them by
 * opening a connection, and saves them encrypted to the settings file clsAutoConfig reads. The
 * server list is filled from a network enumeration the first time the drop-down opens while empty.
 * A successful save sets DialogResult to OK and closes, which is the result
 * OpenConnectionStringPopup checks; a validation or connection failure shows an error and leaves
 * the form open. The saved row includes this machine's name, which readConnectionstring compares
 * on later reads.
 */
using System;

using System.Windows.Forms;

public class frmAutoDbConfiguration : Form
{

    private Label eLabel1;

    private Label eLabel2;

    private Label eLabel3;

    private ComboBox cmbServer;

    private TextBox txtUserName;

    private TextBox txtPassword;

    private Button btnSave;

    private TextBox txtDbName;

    private Label eLabel4;

 

    public frmAutoDbConfiguration()
    {
        InitializeComponent();
    }

  

     
   

    /// <summary>
    /// Server is checked untrimmed, user and database trimmed; an empty password is allowed.
    /// Nothing is written unless TestConnection succeeds.
    /// </summary>
    private void btnSave_Click(object sender, EventArgs e)
    {
        if (cmbServer.Text == "")
        {
            AutoUpdater.clsAutoConfig.ShowErrorMessage("Please Select Server Name");
            return;
        }
        else if (txtUserName.Text.Trim() == "")
        {
            AutoUpdater.clsAutoConfig.ShowErrorMessage("Please Enter User Name");
            return;
        }
            else if (txtDbName.Text.Trim() == "")
        {
            AutoUpdater.clsAutoConfig.ShowErrorMessage("Please Enter Database Name");
            return;
        }

        try
        {
            if (TestConnection(cmbServer.Text, txtUserName.Text.Trim(), txtPassword.Text.Trim(),txtDbName.Text)==false)
            {
                return;
            }
            // Table and column names must match what readConnectionstring looks up; WriteSchema
            // puts the schema in the XML so ReadXml rebuilds the columns and the table is
            // Tables[0].
            System.Data.DataTable tbl = new System.Data.DataTable("DbInfo");
            tbl.Columns.Add("sName", System.Type.GetType("System.String"));
            tbl.Columns.Add("uName", System.Type.GetType("System.String"));
            tbl.Columns.Add("uPassword", System.Type.GetType("System.String"));
            tbl.Columns.Add("uDbName", System.Type.GetType("System.String"));
            tbl.Columns.Add("uPCName", System.Type.GetType("System.String"));
            System.Data.DataRow row = tbl.NewRow();
            row["sName"] = cmbServer.Text;
            row["uName"] = txtUserName.Text;
            row["uPassword"] = txtPassword.Text;
            row["uDbName"] = txtDbName.Text;
            // Stored so a file copied to another machine is rejected and reconfigured.
            row["uPCName"] = System.Environment.MachineName;
            tbl.Rows.Add(row);
            System.IO.StringWriter writer = new System.IO.StringWriter();
            tbl.WriteXml(writer, System.Data.XmlWriteMode.WriteSchema);
            string xml = writer.ToString();
            // WriteAllText replaces any existing file, so the newest save wins.
            string encodedConnectionString = AutoUpdater.clsAutoConfig.EncryptString(xml);
            string ConfigFilePath = System.Windows.Forms.Application.StartupPath + "\\wpf.dll";
            System.IO.File.WriteAllText(ConfigFilePath, encodedConnectionString);
            // Setting DialogResult before Close gives ShowDialog its OK result.
            this.DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();

        }
        catch (Exception ex)
        {
            // Covers encryption and file-write errors; DialogResult stays unset, so the form stays
            // open for another try.
            AutoUpdater.clsAutoConfig.ShowErrorMessage(ex.Message);
        }
    }

   

    /// <summary>
    /// Empty handler wired to Load in InitializeComponent.
    /// </summary>
    private void frmDbConfiguration_Load(object sender, EventArgs e)
    {
        
    }



    /// <summary>
    /// GetDataSources blocks while it queries the network; its rows carry ServerName and
    /// InstanceName, combined into Server_Instance. Example: "SRV" with an empty instance stays
    /// "SRV"; with "SQLEXPRESS" it becomes "SRV\SQLEXPRESS".
    /// </summary>
    private void BindServer()
    {
        System.Data.Sql.SqlDataSourceEnumerator sqlEnum = System.Data.Sql.SqlDataSourceEnumerator.Instance;
        System.Data.DataTable tbl = sqlEnum.GetDataSources();
        if (tbl != null)
        {
            tbl.Columns.Add("Server_Instance", System.Type.GetType("System.String"));
            for (int i = 0; i < tbl.Rows.Count; i++)
            {
                if (Convert.ToString(tbl.Rows[i]["InstanceName"]) == "")
                {
                    tbl.Rows[i]["Server_Instance"] = tbl.Rows[i]["ServerName"];
                }
                else
                {
                    tbl.Rows[i]["Server_Instance"] =  tbl.Rows[i]["ServerName"]  + "\\" + tbl.Rows[i]["InstanceName"];
                }
            }
            cmbServer.DataSource = tbl;
            cmbServer.ValueMember = "Server_Instance";
            cmbServer.DisplayMember = "Server_Instance";
        }
    }

    /// <summary>
    /// Enumerates only while the list is empty; if nothing was found, the next drop-down enumerates
    /// again.
    /// </summary>
    private void cmbServer_DropDown(object sender, EventArgs e)
    {
        if (cmbServer.Items.Count == 0)
        {
            BindServer();
        }
    }

   
    /// <summary>
    /// Fills the same template readConnectionstring uses, opens it and runs "Use Master" to prove
    /// the server accepts a command. Any exception is shown to the user and reported as false.
    /// </summary>
    private bool TestConnection(string serverName, string userName, string password,string DbName)
    {
        try
        {
            string connectionstring = "Data Source=$ServerName;Initial Catalog=$DbName; Persist Security Info=True;User ID=$UName;Password=$Password;";
            connectionstring = connectionstring.Replace("$ServerName", serverName);
            connectionstring = connectionstring.Replace("$DbName", DbName);
            connectionstring = connectionstring.Replace("$UName", userName);
            connectionstring = connectionstring.Replace("$Password", password);
            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(connectionstring);
            if (conn.State == System.Data.ConnectionState.Closed)
            {
                conn.Open();
            }
            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Use Master";
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.ExecuteNonQuery();
            conn.Close();
           
            return true;
        }
        catch (Exception ex)
        {
            AutoUpdater.clsAutoConfig.ShowErrorMessage(ex.Message);
            
            return false;
        }

    }


    /// <summary>
    /// components stays null (it is never assigned in InitializeComponent), so only the base
    /// disposal runs.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout and wires the DropDown, Click and Load handlers; tab order runs server,
    /// user, password, database, Save.
    /// </summary>
    private void InitializeComponent()
    {
        this.eLabel1 = new System.Windows.Forms.Label();
        this.eLabel2 = new System.Windows.Forms.Label();
        this.eLabel3 = new System.Windows.Forms.Label();
        this.cmbServer = new System.Windows.Forms.ComboBox();
        this.txtUserName = new System.Windows.Forms.TextBox();
        this.txtPassword = new System.Windows.Forms.TextBox();
        this.btnSave = new System.Windows.Forms.Button();
        this.txtDbName = new System.Windows.Forms.TextBox();
        this.eLabel4 = new System.Windows.Forms.Label();
        this.SuspendLayout();
        // 
        // eLabel1
        // 
        this.eLabel1.AutoSize = true;
        this.eLabel1.BackColor = System.Drawing.Color.Transparent;
        this.eLabel1.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.eLabel1.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
        this.eLabel1.Location = new System.Drawing.Point(17, 15);
        this.eLabel1.Name = "eLabel1";
        this.eLabel1.Size = new System.Drawing.Size(80, 15);
        this.eLabel1.TabIndex = 1;
        this.eLabel1.Text = "Server Name :";
        // 
        // eLabel2
        // 
        this.eLabel2.AutoSize = true;
        this.eLabel2.BackColor = System.Drawing.Color.Transparent;
        this.eLabel2.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.eLabel2.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
        this.eLabel2.Location = new System.Drawing.Point(26, 40);
        this.eLabel2.Name = "eLabel2";
        this.eLabel2.Size = new System.Drawing.Size(71, 15);
        this.eLabel2.TabIndex = 1;
        this.eLabel2.Text = "User Name :";
        // 
        // eLabel3
        // 
        this.eLabel3.AutoSize = true;
        this.eLabel3.BackColor = System.Drawing.Color.Transparent;
        this.eLabel3.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.eLabel3.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
        this.eLabel3.Location = new System.Drawing.Point(34, 65);
        this.eLabel3.Name = "eLabel3";
        this.eLabel3.Size = new System.Drawing.Size(63, 15);
        this.eLabel3.TabIndex = 1;
        this.eLabel3.Text = "Password :";
        // 
        // cmbServer
        // 
        this.cmbServer.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
        this.cmbServer.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
        this.cmbServer.Font = new System.Drawing.Font("Segoe UI", 9F);
        this.cmbServer.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
        this.cmbServer.FormattingEnabled = true;
        this.cmbServer.Location = new System.Drawing.Point(101, 10);
        this.cmbServer.Name = "cmbServer";
        this.cmbServer.Size = new System.Drawing.Size(273, 23);
        this.cmbServer.TabIndex = 0;
        this.cmbServer.DropDown += new System.EventHandler(this.cmbServer_DropDown);
        // 
        // txtUserName
        // 
        this.txtUserName.BackColor = System.Drawing.Color.White;
        this.txtUserName.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.txtUserName.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.txtUserName.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(50)))), ((int)(((byte)(50)))), ((int)(((byte)(50)))));
        this.txtUserName.Location = new System.Drawing.Point(101, 36);
        this.txtUserName.Name = "txtUserName";
        this.txtUserName.Size = new System.Drawing.Size(116, 23);
        this.txtUserName.TabIndex = 1;
        // 
        // txtPassword
        // 
        this.txtPassword.BackColor = System.Drawing.Color.White;
        this.txtPassword.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.txtPassword.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.txtPassword.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(50)))), ((int)(((byte)(50)))), ((int)(((byte)(50)))));
        this.txtPassword.Location = new System.Drawing.Point(101, 61);
        this.txtPassword.Name = "txtPassword";
        this.txtPassword.PasswordChar = '*';
        this.txtPassword.Size = new System.Drawing.Size(116, 23);
        this.txtPassword.TabIndex = 2;
        // 
        // btnSave
        // 
        this.btnSave.FlatAppearance.BorderColor = System.Drawing.Color.Black;
        this.btnSave.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.btnSave.Font = new System.Drawing.Font("Segoe UI", 9F);
        this.btnSave.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.btnSave.Location = new System.Drawing.Point(101, 111);
        this.btnSave.Name = "btnSave";
        this.btnSave.Size = new System.Drawing.Size(115, 27);
        this.btnSave.TabIndex = 4;
        this.btnSave.Text = "Save";
        this.btnSave.UseVisualStyleBackColor = true;
        this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
        // 
        // txtDbName
        // 
        this.txtDbName.BackColor = System.Drawing.Color.White;
        this.txtDbName.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.txtDbName.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.txtDbName.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(50)))), ((int)(((byte)(50)))), ((int)(((byte)(50)))));
        this.txtDbName.Location = new System.Drawing.Point(101, 85);
        this.txtDbName.Name = "txtDbName";
        this.txtDbName.Size = new System.Drawing.Size(116, 23);
        this.txtDbName.TabIndex = 3;
        // 
        // eLabel4
        // 
        this.eLabel4.AutoSize = true;
        this.eLabel4.BackColor = System.Drawing.Color.Transparent;
        this.eLabel4.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.eLabel4.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
        this.eLabel4.Location = new System.Drawing.Point(36, 90);
        this.eLabel4.Name = "eLabel4";
        this.eLabel4.Size = new System.Drawing.Size(61, 15);
        this.eLabel4.TabIndex = 1;
        this.eLabel4.Text = "Database :";
        // 
        // frmDbConfiguration
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(376, 143);
        this.Controls.Add(this.btnSave);
        this.Controls.Add(this.txtPassword);
        this.Controls.Add(this.txtDbName);
        this.Controls.Add(this.txtUserName);
        this.Controls.Add(this.cmbServer);
        this.Controls.Add(this.eLabel4);
        this.Controls.Add(this.eLabel3);
        this.Controls.Add(this.eLabel2);
        this.Controls.Add(this.eLabel1);
        this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "frmDbConfiguration";
        this.ShowIcon = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "Database Configuration";
        this.Load += new System.EventHandler(this.frmDbConfiguration_Load);
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    private System.ComponentModel.IContainer components = null;
}
