/*
 * Shows search results in an ASP.NET GridView and keeps them across requests. OnInit builds the
 * columns from the results-grid configuration, with a checkbox column first. On a postback with
 * saved results it binds those results again; otherwise it shows one blank row.
 * InitialiseDatasource and AssignResults both walk Columns and switch on each column's ToString
 * name, so the DataTable's columns line up with the grid's fields. Results are saved in session
 * under a key built from the configured datasource, and sorting reloads them from there and sorts
 * the table's default view.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.Services;

using static zalviRen.ControlConfiguration;

namespace zalviRen
{
    public class FIWResultsGrid : GridView
    {

        #region Members
        /// <summary>
        /// Passed in by the constructor. The results config sets which columns are built and which
        /// session key is used.
        /// </summary>
        private ResultsGridConfiguration m_resultsGridConfig;
        private NewEntrySettingsConfiguration m_newEntrySettingsConfig;
        #endregion Members

        #region Properties
        public ResultsGridConfiguration ResultGridConfig
        {
            get { return this.m_resultsGridConfig; }
        }
        public NewEntrySettingsConfiguration NewEntrySettingsConfig
        {
            get { return this.m_newEntrySettingsConfig; }
        }
        #endregion

        public FIWResultsGrid(ResultsGridConfiguration resultsGridConfig, NewEntrySettingsConfiguration newEntryConfig)
        {
            m_resultsGridConfig = resultsGridConfig;
            m_newEntrySettingsConfig = newEntryConfig;

            // Subscribed in the constructor, so the handler is already attached when OnInit first
            // binds.
            this.RowDataBound += new GridViewRowEventHandler(GridView_RowDataBound);
        }
        /// <summary>
        /// Builds a table with the grid's layout and one placeholder row, so the grid still renders
        /// its headers when there is nothing to show. It does not bind; callers call DataBind
        /// afterwards.
        /// </summary>
        public void AssignEmptyRow()
        {
            DataTable dt = new DataTable();

            InitialiseDatasource(dt);

            DataRow dr = dt.NewRow();

            int column = 0;
            foreach (DataColumn dc in dt.Columns)
            {
                // Column 0 is always the boolean Select column, because InitialiseDatasource adds
                // it first. Every other column was added by name only, so it is a string column
                // and takes an empty string.
                if (column == 0)
                {
                    dr[column] = false;
                }
                else
                {
                    dr[column] = "";
                }
                ++column;
            }

            dt.Rows.Add(dr);
            this.DataSource = dt;
        }

        /// <summary>
        /// Builds one row per match. Each cell value comes from GetOutputFieldValue, looked up by
        /// the column's field name. The method then binds the grid, re-enables the checkboxes and
        /// saves the results in session.
        /// </summary>
        public void AssignResults(SearchResults results)
        {
            DataTable dt = new DataTable();

            InitialiseDatasource(dt);

            int i = 0;

            if (results.Results.Count > 0)
            {
                foreach (SearchResults.Match match in results.Results)
                {
                    DataRow dr = dt.NewRow();

                    dr[0] = false;

                    // Only the three column types whose ToString overrides match these cases get
                    // values. Any other column, including the Select checkbox, falls through and
                    // keeps its default.
                    foreach (DataControlField dataField in Columns)
                    {
                        switch (dataField.ToString())
                        {
                            case "FIWResultsGridColumn":
                                FIWResultsGridColumn field = (FIWResultsGridColumn)dataField;
                                dr[field.DataField] = match.GetOutputFieldValue(field.DataField);
                                break;
                            case "FIWLinkedResultsGridColumn":
                                FIWLinkedResultsGridColumn q = (FIWLinkedResultsGridColumn)dataField;
                                // The display text always gets its own column. The link value only
                                // needs a separate one when its name differs, ignoring case,
                                // matching how InitialiseDatasource created the columns.
                                dr[q.TextField] = match.GetOutputFieldValue(q.TextField);

                                //if SortField is different to the TextField, also fill the
                                //separate column in the datatable
                                if (q.TextField.ToLower() != q.DataField.ToLower())
                                {
                                    dr[q.DataField] = match.GetOutputFieldValue(q.DataField);
                                }
                                break;
                            case "FIWRelevanceMeterGridColumn":
                                FIWRelevanceMeterGridColumn r = (FIWRelevanceMeterGridColumn)dataField;
                                // A relevance column needs all three score values, presumably for
                                // its template to read.
                                dr[r.Score] = match.GetOutputFieldValue(r.Score);
                                dr[r.MaxScore] = match.GetOutputFieldValue(r.MaxScore);
                                dr[r.MinScore] = match.GetOutputFieldValue(r.MinScore);
                                break;
                        }
                    }
                    dt.Rows.Add(dr);
                    ++i;
                }
                this.DataSource = dt;
            }
            else
            {
                // An empty result set shows the placeholder row instead of an empty table.
                AssignEmptyRow();
            }
            // Rows is only filled after binding, and the checkbox loop below depends on it.
            DataBind();

            //Make sure the checkboxes are enabled after a datasource is assigned
            foreach (GridViewRow row in Rows)
            {
                // This assumes the first cell's first control is the CheckBoxField's checkbox.
                // CheckBoxField renders its checkbox disabled outside edit mode, so it is enabled
                // here to let users tick rows.
                CheckBox cb = (CheckBox)row.Cells[0].Controls[0];
                cb.Enabled = true;
            }

            //do this after grid has been bound
            SetStoredResults(results);
        }

        /// <summary>
        /// Binding null removes the saved results and leaves the grid with no rows at all, not even
        /// the placeholder row.
        /// </summary>
        public void ClearResults()
        {
            SetStoredResults(null);
            this.DataSource = null;
            this.DataBind();
        }


        /// <summary>
        /// The columns must be loaded before any data is assigned, because InitialiseDatasource
        /// reads Columns to shape the table.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            DataSource = null;
            AutoGenerateColumns = false;

            LoadResultGridFields();

            // This is read before the postback check. On a first request, any leftover session
            // value is cleared below.
            SearchResults storedResults = GetStoredResults();

            //If it's a post back and that there are stored results
            if (this.Page.IsPostBack && storedResults != null)
            {
                AssignResults(storedResults);
            }
            else
            {
                SetStoredResults(null);
                AssignEmptyRow();
            }

            // Binds again. On the postback path AssignResults has already bound the grid once.
            this.DataBind();
            base.Sorting += new GridViewSortEventHandler(FIWResultsGrid_Sorting);
            base.OnInit(e);

        }

        /// <summary>
        /// The key includes the datasource name, so grids for different datasources keep separate
        /// results. For example, SpecificDatasource "People" gives the key "Results_People".
        /// </summary>
        private SearchResults GetStoredResults()
        {
            string sessionKey = string.Format("Results_{0}", m_resultsGridConfig.SpecificDatasource);
            return (SearchResults)this.Page.Session[sessionKey];
        }

        private void SetStoredResults(SearchResults sr)
        {
            string sessionKey = string.Format("Results_{0}", m_resultsGridConfig.SpecificDatasource);
            this.Page.Session[sessionKey] = sr;
        }

        /// <summary>
        /// Rebinds the saved results and then sorts them. Without saved results the event is
        /// ignored and nothing is sorted.
        /// </summary>
        private void FIWResultsGrid_Sorting(object sender, GridViewSortEventArgs e)
        {
            SearchResults storedResults = GetStoredResults();

            if (storedResults == null)
                return;

            AssignResults(storedResults);

            string direction;
            string column;

            // ViewState keeps the last sort column and direction between postbacks. Clicking the
            // same column flips the direction; clicking a new column takes e.SortDirection. For
            // example, after sorting Score ASC, clicking Score again gives DESC, while clicking
            // Name uses the direction the event reports.
            if (ViewState["sortDirection"] != null)
            {
                string before = ViewState["sortColumn"].ToString();
                string currentDir = ViewState["sortDirection"].ToString();
                //deal with new sorting column
                if (ViewState["sortColumn"].ToString() != e.SortExpression)
                {
                    direction = e.SortDirection == SortDirection.Descending ? "DESC" : "ASC";
                    column = e.SortExpression;

                    ViewState["sortColumn"] = e.SortExpression;
                    ViewState["sortDirection"] = e.SortDirection == SortDirection.Descending ? "DESC" : "ASC";
                }
                else//switch ASC to DESC else DESC to ASC
                {
                    if (ViewState["sortDirection"].ToString() == "ASC")
                        direction = "DESC";
                    else
                        direction = "ASC";

                    column = e.SortExpression;

                    ViewState["sortColumn"] = e.SortExpression;
                    ViewState["sortDirection"] = direction;
                }
            }
            else
            {
                ViewState["sortColumn"] = e.SortExpression;
                ViewState["sortDirection"] = e.SortDirection == SortDirection.Descending ? "DESC" : "ASC";
                column = ViewState["sortColumn"].ToString();
                direction = ViewState["sortDirection"].ToString();
            }


            // DataSource is the DataTable that AssignResults just set. Binding a DataTable goes
            // through its DefaultView, so setting Sort, e.g. "Score DESC", orders the rows on the
            // DataBind below.
            DataTable dataTable = (DataTable)this.DataSource;
            dataTable.DefaultView.Sort = string.Format("{0} {1}", column, direction);

            this.DataBind();
        }

        /// <summary>
        /// Adds the boolean Select column, then one string column per field name used by the custom
        /// columns. Linked value columns and relevance columns are skipped if the name already
        /// exists. Plain and linked text fields are added without that check, so a repeated name
        /// makes Columns.Add throw a DuplicateNameException.
        /// </summary>
        private void InitialiseDatasource(DataTable dt)
        {
            DataRow dr = dt.NewRow();

            dt.Columns.Add(new DataColumn("Select", typeof(bool)));
            foreach (DataControlField dataField in Columns)
            {
                switch (dataField.ToString())
                {
                    case "FIWResultsGridColumn":
                        FIWResultsGridColumn field = (FIWResultsGridColumn)dataField;
                        dt.Columns.Add(field.DataField);
                        break;
                    case "FIWLinkedResultsGridColumn":
                        FIWLinkedResultsGridColumn q = (FIWLinkedResultsGridColumn)dataField;
                        // TextField holds the label text. DataField is both the link value and the
                        // sort key.
                        dt.Columns.Add(q.TextField);

                        //if SortField is different to the TextField, and this has not already
                        //been added then add another column
                        if (q.DataField.ToLower() != q.TextField.ToLower() && !dt.Columns.Contains(q.DataField))
                        {
                            dt.Columns.Add(q.DataField);
                        }
                        break;
                    case "FIWRelevanceMeterGridColumn":
                        FIWRelevanceMeterGridColumn r = (FIWRelevanceMeterGridColumn)dataField;
                        if (!dt.Columns.Contains(r.Score))
                        {
                            dt.Columns.Add(r.Score);
                        }
                        if (!dt.Columns.Contains(r.MaxScore))
                        {
                            dt.Columns.Add(r.MaxScore);
                        }
                        if (!dt.Columns.Contains(r.MinScore))
                        {
                            dt.Columns.Add(r.MinScore);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Uses fixed column names and CSS classes, so a relevance field takes none of its name or
        /// header from configuration.
        /// </summary>
        private void LoadRelevance()
        {
            FIWRelevanceMeterGridColumn relevance = new FIWRelevanceMeterGridColumn();
            relevance.Score = "Score";
            relevance.MaxScore = "MaxScore";
            relevance.MinScore = "MinScore";
            relevance.LowCss = "relevancelow";
            relevance.MedCss = "relevancemed";
            relevance.HighCss = "relevancehigh";
            relevance.HeaderText = "Relevance";
            this.Columns.Add(relevance);
        }

        /// <summary>
        /// Adds the Select checkbox column, then one column for each enabled field, in the order
        /// GridFields.Values yields them. A width is applied only when it is greater than zero.
        /// </summary>
        private void LoadResultGridFields()
        {
            CheckBoxField cb = new CheckBoxField();
            cb.DataField = "Select";
            cb.HeaderText = "Select";
            cb.ReadOnly = false;
            base.Columns.Add(cb);

            // Index 1 is the first configured column. The counter moves forward once per enabled
            // field, so the width goes to the column just added.
            int colCount = 1; //first column is the checkbox
            foreach (ResultsGridField field in m_resultsGridConfig.GridFields.Values)
            {
                if (field.isEnabled)
                {
                    switch (field.type)
                    {
                        case "FIWResultsGridColumn":
                            FIWResultsGridColumn c = new FIWResultsGridColumn();
                            c.DataField = field.name;
                            c.HeaderText = field.header;
                            Columns.Add(c);
                            break;
                        case "FIWLinkedResultsGridColumn":
                            FIWLinkedResultsGridColumn link = new FIWLinkedResultsGridColumn();
                            link.TextField = field.name;
                            link.DataField = field.linkUrlDataField;
                            link.Url = field.linkUrl;
                            link.HeaderText = field.header;
                            Columns.Add(link);
                            break;
                        case "FIWRelevanceMeterGridColumn":
                            LoadRelevance();
                            break;
                    }

                    if (field.width > 0)
                    {
                        Columns[colCount].HeaderStyle.Width = field.width;
                        Columns[colCount].ItemStyle.Width = field.width;
                    }
                    ++colCount;
                }
            }
        }

        /// <summary>
        /// Header cells are DataControlFieldHeaderCell, a subclass of DataControlFieldCell. The
        /// exact type comparison therefore matches only data cells, and only data-row checkboxes
        /// are enabled.
        /// </summary>
        private void GridView_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.Cells[0].GetType() == typeof(DataControlFieldCell))
            {
                TableCell cell = e.Row.Cells[0];

                if (cell.Controls.Count > 0)
                {
                    CheckBox chk = (CheckBox)cell.Controls[0];

                    if (chk != null)
                        chk.Enabled = true;
                }
            }
        }
    }

    /// <summary>
    /// The ToString override returns the name that FIWResultsGrid switches on. InitializeCell sorts
    /// by the bound DataField.
    /// </summary>
    public class FIWResultsGridColumn : BoundField
    {
        public override string ToString()
        {
            return "FIWResultsGridColumn";
        }

        public override void InitializeCell(DataControlFieldCell cell, DataControlCellType cellType, DataControlRowState rowState, int rowIndex)
        {
            this.SortExpression = this.DataField;
            base.InitializeCell(cell, cellType, rowState, rowIndex);
        }
    }

    /// <summary>
    /// A template column that shows TextField as link text and builds the link from Url and
    /// DataField. Each call to InitializeCell creates a new template from the current property
    /// values and sorts by DataField.
    /// </summary>
    public class FIWLinkedResultsGridColumn : TemplateField
    {
        private string m_textField;
        public string TextField
        {
            get { return this.m_textField; }
            set { this.m_textField = value; }
        }

        private string m_dataField;
        public string DataField
        {
            get { return this.m_dataField; }
            set { this.m_dataField = value; }
        }

        private string m_url;
        public string Url
        {
            get { return this.m_url; }
            set { this.m_url = value; }
        }


        public override void InitializeCell(DataControlFieldCell cell, DataControlCellType cellType, DataControlRowState rowState, int rowIndex)
        {
            FIWLinkedFieldTemplate template = new FIWLinkedFieldTemplate();
            template.TextField = this.m_textField;
            template.DataField = this.m_dataField;
            template.Url = this.m_url;
            ItemTemplate = template;
            this.SortExpression = this.m_dataField;
            base.InitializeCell(cell, cellType, rowState, rowIndex);
        }
        public override string ToString()
        {
            return "FIWLinkedResultsGridColumn";
        }
    }

    /// <summary>
    /// Copies its score column names and CSS classes into a FIWRelevanceMeterTemplate for each
    /// cell. The column sorts by the Score column.
    /// </summary>
    public class FIWRelevanceMeterGridColumn : TemplateField
    {
        public string Score { get; set; }
        public string MaxScore { get; set; }
        public string MinScore { get; set; }
        public string LowCss { get; set; }
        public string MedCss { get; set; }
        public string HighCss { get; set; }

        public override void InitializeCell(DataControlFieldCell cell, DataControlCellType cellType, DataControlRowState rowState, int rowIndex)
        {
            FIWRelevanceMeterTemplate template = new FIWRelevanceMeterTemplate();
            template.Score = Score;
            template.MaxScore = MaxScore;
            template.MinScore = MinScore;
            template.LowCss = LowCss;
            template.MedCss = MedCss;
            template.HighCss = HighCss;
            ItemTemplate = template;
            this.SortExpression = Score;
            base.InitializeCell(cell, cellType, rowState, rowIndex);
        }
        public override string ToString()
        {
            return "FIWRelevanceMeterGridColumn";
        }
    }

    /// <summary>
    /// Adds a Label to each cell and fills it with an anchor when the row is data-bound.
    /// </summary>
    public class FIWLinkedFieldTemplate : ITemplate
    {
        private string m_textField;
        public string TextField
        {
            get { return this.m_textField; }
            set { this.m_textField = value; }
        }

        private string m_dataField;
        public string DataField
        {
            get { return this.m_dataField; }
            set { this.m_dataField = value; }
        }

        private string m_url;
        public string Url
        {
            get { return this.m_url; }
            set { this.m_url = value; }
        }

        public void InstantiateIn(System.Web.UI.Control container)
        {
            Label lbl = new Label();
            lbl.DataBinding += new EventHandler(field_DataBinding);
            container.Controls.Add(lbl);
        }

        void field_DataBinding(object sender, EventArgs e)
        {
            Label l = (Label)sender;
            // The label sits inside a cell of the GridViewRow, which is its naming container, so
            // DataItem gives this row's data.
            GridViewRow row = (GridViewRow)l.NamingContainer;
            string displayText = DataBinder.Eval(row.DataItem, this.m_textField).ToString();
            string linkUrlValue = DataBinder.Eval(row.DataItem, this.m_dataField).ToString();
            // Url is a format string that receives the link value as {0}. For example, Url
            // "details.aspx?id={0}" and value "42" give href="details.aspx?id=42". The href is
            // attribute-encoded and the text HTML-encoded before being written into the label.
            l.Text = string.Format("<a href=\"{0}\" >{1}</a>", HttpUtility.HtmlAttributeEncode(string.Format(this.m_url,linkUrlValue)), HttpUtility.HtmlEncode(displayText));
        }

    }
}
