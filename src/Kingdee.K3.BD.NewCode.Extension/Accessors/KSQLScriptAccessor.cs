/*
 * Builds KSQL script text for moving tables and form data between databases, reading metadata from
 * the KSQL_USERCOLUMNS and KSQL_CONSTRAINTS catalogs and reading rows through KSql readers.
 * GenTableScript produces DROP, CREATE, column-upgrade and primary-key statements for one table,
 * and GenFormTableScript merges those results across every table a form's entities use, including
 * "_L", split and link tables. GenFormInsertScript relies on EntityEnumerator to order the form's
 * tables from parent to child, then walks them, collecting each table's key values so child tables
 * can be selected by their foreign key. GenFormDeleteScript walks the same tables in reverse with
 * subquery conditions, and GenTempDataScript emits fill-in templates. The generated text is only
 * returned, never executed here.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.NewCode.Core.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.K3.BD.NewCode.Extension.Accessors
{
    /// <summary>
    /// Stateless helpers; every method takes the caller's Context and only runs SELECTs against the
    /// catalog and data tables.
    /// </summary>
    public static class KSQLScriptAccessor
    {
        /// <summary>
        /// Returns four entries: "DELETE" (drop if present), "CREATE" (create if absent), "UPDATE"
        /// (per column, add it if missing or else alter it) and "PRIMARY" (primary-key statement or
        /// empty). The table name is written into the text as given.
        /// </summary>
        public static Dictionary<string, string> GenTableScript(Context context, string tablename)
        {
            Dictionary<string, string> dir = new Dictionary<string, string>();
            StringBuilder delsb = new StringBuilder();
            StringBuilder createsb = new StringBuilder();
            StringBuilder updatesb = new StringBuilder();
            delsb.Append("IF EXISTS (SELECT TOP 1 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '")
                .Append(tablename).Append("')").AppendLine();
            delsb.Append("    DROP TABLE ").Append(tablename).Append(";");
            dir["DELETE"] = delsb.ToString();

            var listParam = new List<SqlParam>();
            listParam.Add<string>("@tablename", tablename);
            string sqlText = "SELECT * FROM KSQL_USERCOLUMNS WHERE TABLE_NAME = @tablename";
            DynamicObjectCollection columns = KSql.ExecuteDynamicObject(context, sqlText, listParam);

            sqlText = "SELECT * FROM KSQL_CONSTRAINTS WHERE TABLE_NAME = @tablename AND CONSTRAINT_TYPE = 'PK'";
            DynamicObjectCollection keys = KSql.ExecuteDynamicObject(context, sqlText, listParam);

            DataTable schemaTable = null;
            // The TOP 1 read is only there to get the provider's schema table, whose IsKey flags
            // are used for the PRIMARY entry below. It is skipped when the catalog lists no
            // columns.
            if (columns.Count > 0)
            {
                sqlText = $"SELECT TOP 1 * FROM {columns[0]["TABLE_NAME"].ToString()}";
                using (var reader = KSql.ExecuteReader(context, sqlText))
                {
                    schemaTable = reader.GetSchemaTable();
                }
            }

            createsb.Append("IF NOT EXISTS (SELECT TOP 1 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '")
                .Append(tablename).Append("')").AppendLine();
            createsb.Append("CREATE TABLE ").Append(tablename).Append("(").AppendLine();

            // With no column rows, CREATE holds only the IF NOT EXISTS line and the "CREATE TABLE
            // name(" line, and UPDATE stays empty.
            if (columns.Count > 0)
            {
                StringBuilder proc = new StringBuilder();
                StringBuilder cond = new StringBuilder();
                foreach (var col in columns)
                {
                    string colname = col["COLUMN_NAME"].ToString();
                    string typename = col["DATA_TYPE"].ToString().ToUpper();
                    int length = Util.Convert<int>(col["DATA_LENGTH"]);
                    int scale = Util.Convert<int>(col["DATA_SCALE"]);
                    int precision = Util.Convert<int>(col["DATA_PRECISION"]);
                    int nullable = Util.Convert<int>(col["NULLABLE"]);
                    // A null DATA_DEFAULT means the column gets no DEFAULT clause and the
                    // p_AlterColumn call gets a NULL default argument.
                    string defaultv = (string)col["DATA_DEFAULT"];

                    string coltype = "";
                    // Maps catalog type names to KSQL type names. Character types take
                    // DATA_PRECISION as their size and binary types take DATA_LENGTH. NUMBER is
                    // narrowed by length: DATA_LENGTH 8 gives INT, and 19 gives BIGINT.
                    switch (typename)
                    {
                        case "SMALLINT":
                        case "INT":
                        case "BIGINT":
                            coltype = typename;
                            break;
                        case "NUMBER":
                            coltype = length <= 10 ? "INT" : "BIGINT";
                            break;
                        case "CHAR":
                        case "NCHAR":
                            coltype = $"{typename}({precision})";
                            break;
                        case "VARCHAR2":
                        case "VARCHAR":
                            coltype = $"VARCHAR({precision})";
                            break;
                        case "NVARCHAR":
                        case "NVARCHAR2":
                            coltype = $"NVARCHAR({precision})";
                            break;
                        case "RAW":
                        case "BINARY":
                            coltype = $"BINARY({length})";
                            break;
                        case "LONG RAW":
                        case "VARBINARY":
                            coltype = $"VARBINARY({length})";
                            break;
                        case "BLOB":
                        case "IMAGE":
                            coltype = $"BLOB";
                            break;
                        case "CLOB":
                        case "TEXT":
                            coltype = $"CLOB";
                            break;
                        case "NCLOB":
                        case "NTEXT":
                            coltype = $"NCLOB";
                            break;
                        case "DECIMAL":
                            coltype = $"DECIMAL({precision},{scale})";
                            break;
                        case "DATETIME":
                        case "DATE":
                            coltype = $"DATETIME";
                            break;
                        case "XML":
                        case "XMLTYPE":
                            coltype = $"XMLTYPE";
                            break;
                        default:
                            // An unlisted type skips the column, so it is left out of the CREATE,
                            // ALTER and p_AlterColumn text alike.
                            continue;
                    }

                    // Each column feeds three parallel builders: its CREATE definition, the
                    // p_AlterColumn argument list (table, column, type, nullability, '1111',
                    // default), and an IF NOT EXISTS guard with an ALTER TABLE ADD.
                    createsb.Append("    ").Append(colname).Append(" ").Append(coltype);
                    proc.AppendFormat("   EXEC p_AlterColumn '{0}', '{1}', '{2}'", tablename, colname, coltype);
                    cond.AppendFormat("IF NOT EXISTS(SELECT 1 FROM KSQL_USERCOLUMNS WHERE KSQL_COL_TABNAME = '{0}' AND KSQL_COL_NAME IN('{1}'))", tablename, colname).AppendLine();
                    cond.AppendFormat("   ALTER TABLE {0} ADD {1} {2}", tablename, colname, coltype);
                    if (nullable == 0)
                    {
                        createsb.Append(" NOT NULL");
                        // p_AlterColumn gets nullability as a string argument, 'NOT NULL' or
                        // empty. ALTER TABLE ADD states NULL explicitly, while CREATE leaves a
                        // nullable column bare.
                        proc.Append(", 'NOT NULL'");
                        cond.Append(" NOT NULL");
                    }
                    else
                    {
                        proc.Append(", ''");
                        cond.Append(" NULL");
                    }
                    proc.Append(", '1111'");
                    if (defaultv != null)
                    {
                        createsb.Append(" DEFAULT ").Append(defaultv);
                        // Inside the procedure call the default is a quoted string literal, so its
                        // single quotes are doubled. CREATE and ALTER take the default raw, as an
                        // SQL expression.
                        proc.AppendFormat(", '{0}'", defaultv.Replace("'", "''"));
                        cond.Append(" DEFAULT ").Append(defaultv);
                    }
                    else
                    {
                        proc.Append(", NULL");
                    }

                    createsb.AppendLine(",");
                    // Separates the per-column blocks with a blank line, but adds none before the
                    // first block.
                    if (updatesb.Length > 0)
                    {
                        updatesb.AppendLine();
                    }
                    // Produces, for example: IF NOT EXISTS(... KSQL_COL_NAME IN('FNAME')) / ALTER
                    // TABLE T ADD FNAME NVARCHAR(50) NULL / ELSE / EXEC p_AlterColumn 'T',
                    // 'FNAME', 'NVARCHAR(50)', '', '1111', NULL; — so running it either adds the
                    // column or alters it in place.
                    updatesb.Append(cond).AppendLine().Append("ELSE").AppendLine().Append(proc).Append(";").AppendLine();
                    // The two builders are reused for the next column, so they must be emptied
                    // after being copied into updatesb.
                    proc.Clear();
                    cond.Clear();
                }
                // Removes the trailing comma and newline left by the last column's
                // AppendLine(","). For example, "    FID INT NOT NULL,\r\n" becomes "    FID INT
                // NOT NULL" before the newline and ");" are appended.
                createsb.Remove(createsb.Length - 1 - Environment.NewLine.Length, 1 + Environment.NewLine.Length);
                createsb.AppendLine();
                createsb.AppendLine(");");
            }
            // Preset to empty so the PRIMARY key is always present, even when no key is found.
            dir["PRIMARY"] = "";
            dir["CREATE"] = createsb.ToString();
            dir["UPDATE"] = updatesb.ToString();

            // A PRIMARY statement is written only when both a PK constraint row and a schema
            // column flagged IsKey exist. Only the first flagged column is named, and the
            // constraint name comes from the catalog.
            var key = keys.FirstOrDefault();
            var pk = schemaTable != null ? schemaTable.Rows.FristOrDefault(p => p.Get<bool>("IsKey")) : null;
            if (key != null && pk != null)
            {
                string act = $"EXEC P_ALTERPK '{key.Get<string>("CONSTRAINT_NAME")}', '{tablename}', '{pk.Get<string>("ColumnName")}', '1';";
                dir["PRIMARY"] = act + Environment.NewLine;
            }

            createsb.Clear();
            updatesb.Clear();
            return dir;
        }

        /// <summary>
        /// Resolves the form's metadata by id and delegates to the BusinessInfo overload.
        /// </summary>
        public static Dictionary<string, string> GenFormTableScript(Context context, string formId)
        {
            var form = MetaDataServiceHelper.GetFormMetaData(context, formId);
            return GenFormTableScript(context, form.BusinessInfo);
        }

        /// <summary>
        /// For every entity with a table name, collects GenTableScript output for the main table,
        /// for its "_L" table when it has a multi-language text field, for each split table (main +
        /// "_" + suffix), and for the link table tied to the entity. Entries with the same key are
        /// joined with a newline, in info.Entrys order.
        /// </summary>
        public static Dictionary<string, string> GenFormTableScript(Context context, BusinessInfo info)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            var entrys = info.Entrys;
            var links = info.GetForm().LinkSet.LinkEntitys;
            // Merges one table's four scripts into the shared dictionary. The first table seeds
            // each key, and later tables are appended on a new line.
            Action<Dictionary<string, string>, string> acrossDic = (scrps, tb) =>
            {
                foreach (var scrp in GenTableScript(context, tb))
                {
                    if (scrps.ContainsKey(scrp.Key))
                    {
                        scrps[scrp.Key] += Environment.NewLine + scrp.Value;
                    }
                    else
                    {
                        scrps[scrp.Key] = scrp.Value;
                    }
                }
            };
            foreach (var entity in entrys)
            {
                // The link entity is matched to this entity by ParentEntityKey, ignoring case; at
                // most the first match is used.
                var binder = links.FirstOrDefault(p => string.Equals(p.ParentEntityKey, entity.Key, StringComparison.OrdinalIgnoreCase));
                var main = entity.TableName;
                if (!string.IsNullOrWhiteSpace(main))
                {
                    acrossDic(dic, main);
                    if (entity.Fields.FirstOrDefault(p => p is MultiLangTextField) != null)
                    {
                        var mainTbL = main + "_L";
                        acrossDic(dic, mainTbL);
                    }
                    if (entity.SplitTables != null && entity.SplitTables.Count > 0)
                    {
                        foreach (var shard in entity.SplitTables)
                        {
                            var mainTbShard = main + "_" + shard.Suffix;
                            acrossDic(dic, mainTbShard);
                        }
                    }
                    if (binder != null)
                    {
                        var bindTb = binder.TableName;
                        acrossDic(dic, bindTb);
                    }
                }
            }
            return dic;
        }

        /// <summary>
        /// Resolves the form's metadata by id and delegates to the BusinessInfo overload.
        /// </summary>
        public static string GenFormInsertScript(Context context, string formId, IEnumerable<object> pks)
        {
            var form = MetaDataServiceHelper.GetFormMetaData(context, formId);
            return GenFormInsertScript(context, form.BusinessInfo, pks);
        }

        /// <summary>
        /// For each document key, primarys starts as { "" : [pk] }, and the entries are visited in
        /// EntityEnumerator order. An entry runs once for each id stored under its Parent key, and
        /// the ids its rows yield are stored under its own Key for its children. A new map per
        /// document keeps ids from crossing documents, and a blank line follows each document.
        /// </summary>
        public static string GenFormInsertScript(Context context, BusinessInfo info, IEnumerable<object> pks)
        {
            StringBuilder sb = new StringBuilder();
            List<Entry> list = EntityEnumerator(info);
            foreach (var pk in pks)
            {
                Dictionary<string, List<object>> primarys = new Dictionary<string, List<object>>();
                primarys[""] = new List<object>() { pk };
                foreach (var entry in list)
                {
                    // An entry is skipped when its parent never registered ids, for example when
                    // the parent has no table name. A parent whose query returned no rows leaves
                    // an empty list, so the loop does nothing.
                    if (primarys.ContainsKey(entry.Parent))
                    {
                        foreach (var parent in primarys[entry.Parent])
                        {
                            GenItemInsertScript(context, sb, entry, parent, primarys);
                        }
                    }
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Appends a DELETE and then one INSERT per row for rows of e.TableName whose ForeignKey
        /// equals outId. The row's PrimaryKey values are added to primarys[e.Key] so child entries
        /// can use them.
        /// </summary>
        private static void GenItemInsertScript(Context context, StringBuilder script, Entry e, object outId, Dictionary<string, List<object>> primarys)
        {
            // Returns before registering e.Key, so children of a table-less entry never run.
            if (string.IsNullOrWhiteSpace(e.TableName))
            {
                return;
            }
            List<object> list;
            // Registers the list before reading, so repeated calls for several parent ids
            // accumulate into one list under the same key.
            if (!primarys.TryGetValue(e.Key, out list))
            {
                list = new List<object>();
                primarys[e.Key] = list;
            }

            string fnId;
            // Numeric ids are written bare and others are quoted with single quotes doubled: 100
            // gives "FID=100", and O'K gives "FID='O''K'".
            if (Util.IsNumeric(outId))
            {
                fnId = $"{e.ForeignKey}={outId}";
            }
            else
            {
                fnId = $"{e.ForeignKey}='{Convert.ToString(outId).Replace("'", "''")}'";
            }

            // The DELETE comes first so that running the script replaces the target rows instead
            // of duplicating them.
            script.Append("DELETE FROM ").Append(e.TableName).Append(" WHERE ").Append(fnId).AppendLine(";");
            string sqlText = $"SELECT * FROM {e.TableName} WHERE {fnId}";
            using (var reader = KSql.ExecuteReader(context, sqlText))
            {
                // The schema table fixes the column order. Each Column keeps its ordinal for
                // reader.GetValue and an upper-case type name that DBUtils maps from the provider
                // type for this database type.
                var schemaTable = reader.GetSchemaTable();
                var cols = new List<Column>();
                StringBuilder sbcol = new StringBuilder();
                StringBuilder sbrow = new StringBuilder();
                sbcol.Append("INSERT INTO ").Append(e.TableName).Append("(");
                for (int i = 0; i < schemaTable.Rows.Count; i++)
                {
                    var row = schemaTable.Rows[i];
                    var name = row["ColumnName"].ToString();
                    cols.Add(new Column()
                    {
                        Name = name,
                        Type = DBUtils.GetColumnType((int)row["ProviderType"], context.DatabaseType).ToUpper(),
                        Index = i,
                        IsNull = (bool)row["AllowDBNull"]
                    });
                    sbcol.Append(name).Append(", ");
                }
                // Removes the trailing ", " after the last column name.
                sbcol.Remove(sbcol.Length - 2, 2).Append(")").AppendLine();

                while (reader.Read())
                {
                    // Collects this row's own key, which becomes an outId for child tables such as
                    // "_L", link and sub-entry tables.
                    list.Add(DBReaderUtils.GetValue<object>(reader, e.PrimaryKey));
                    sbrow.Append("VALUES (");
                    foreach (var col in cols)
                    {
                        var value = reader.GetValue(col.Index);
                        // DBNull or null becomes an unquoted NULL, whatever the column type.
                        if (value == DBNull.Value || value == null)
                        {
                            sbrow.Append("NULL, ");
                            continue;
                        }
                        // Byte arrays become a hex literal: bytes 0x1A, 0xFF give 0x1AFF.
                        if (value is byte[])
                        {
                            sbrow.Append("0x").Append(BitConverter.ToString((byte[])value).Replace("-", "")).Append(", ");
                            continue;
                        }

                        // National character types get an N prefix ahead of the quoted literal
                        // that the next branch writes.
                        if (new[] { "NVARCHAR", "NVARCHAR2", "VARGRAPHIC", "NCLOB" }.Contains(col.Type))
                        {
                            sbrow.Append("N");
                        }
                        if (new[] { "NVARCHAR", "NVARCHAR2", "VARGRAPHIC", "NCLOB", "VARCHAR", "VARCHAR2", "NVARCHAR", "CHAR", "CHAR2", "XMLTYPE", "BLOB" }.Contains(col.Type))
                        {
                            string val = value.ToString();
                            // An empty string is written as a single space, so the literal is ' '
                            // and never ''.
                            if (val.Length == 0)
                                val = " ";
                            val = val.Replace("'", "''");
                            sbrow.Append("'").Append(val).Append("', ");
                        }
                        else if (new[] { "DATETIME", "DATE" }.Contains(col.Type))
                        {
                            // Dates use the {ts'...'} escape at second precision, so fractional
                            // seconds are dropped.
                            var val = Convert.ToDateTime(value).ToString("yyyy-MM-dd HH:mm:ss");
                            sbrow.Append("{ts'").Append(val).Append("'}, ");
                        }
                        else if ("DECIMAL" == col.Type && Convert.ToDecimal(value) == ZERO)
                        {
                            sbrow.Append("0.00, ");
                        }
                        else
                        {
                            // Invariant culture keeps the decimal point a dot, so 1234.5 is
                            // written as 1234.5 whatever the server locale.
                            string val = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                            if (val.Length == 0)
                                val = " ";
                            sbrow.Append(val).Append(", ");
                        }
                    }
                    sbrow.Remove(sbrow.Length - 2, 2).Append(");").AppendLine();

                    // Each row gets its own full INSERT INTO header, followed by its VALUES line.
                    script.Append(sbcol.ToString());
                    script.Append(sbrow.ToString());
                    sbrow.Clear();
                }
            }
            // A blank line separates one table's block from the next.
            script.AppendLine();
        }

        /// <summary>
        /// Flattens the form's tables into visiting order: head, then sub-heads, then plain
        /// entries, then sub-entries. Each entity is followed by its split, "_L" and link tables.
        /// The prefixes "$", "&amp;" and "*" keep these derived keys apart from entity keys in
        /// primarys.
        /// </summary>
        private static List<Entry> EntityEnumerator(BusinessInfo info)
        {
            List<Entry> list = new List<Entry>();
            var links = info.GetForm().LinkSet.LinkEntitys;
            Action<Func<Entity, string>, Func<Entity, string>, Func<Entity, bool>> action =
                (Func<Entity, string> parent, Func<Entity, string> foreignKey, Func<Entity, bool> p) =>
                {
                    foreach (var entity in info.Entrys.Where(p))
                    {
                        list.Add(new Entry()
                        {
                            Key = entity.Key.ToUpper(),
                            Parent = parent(entity).ToUpper(),
                            PrimaryKey = entity.EntryPkFieldName,
                            ForeignKey = foreignKey(entity),
                            TableName = entity.TableName
                        });
                        // Split tables share the entity's parent and foreign key, so they are
                        // filled from the same parent ids as the main table.
                        if (entity.SplitTables != null && entity.SplitTables.Count > 0)
                        {
                            foreach (var shard in entity.SplitTables)
                            {
                                list.Add(new Entry()
                                {
                                    Key = "$" + entity.Key.ToUpper() + "_" + shard.Suffix,
                                    Parent = parent(entity).ToUpper(),
                                    PrimaryKey = entity.EntryPkFieldName,
                                    ForeignKey = foreignKey(entity),
                                    TableName = entity.TableName + "_" + shard.Suffix
                                });
                            }
                        }
                        // The "_L" table is the entity's child: it is selected by the entity's
                        // entry key column, and its FPKID values are collected.
                        if (entity.Fields.FirstOrDefault(x => x is MultiLangTextField) != null)
                        {
                            list.Add(new Entry()
                            {
                                Key = "&" + entity.Key.ToUpper(),
                                Parent = entity.Key.ToUpper(),
                                PrimaryKey = "FPKID",
                                ForeignKey = entity.EntryPkFieldName,
                                TableName = entity.TableName + "_L"
                            });
                        }
                        // The link table hangs off the entity the same way, selected by the
                        // entity's entry key, with FLINKID collected.
                        if (links != null && links.Count > 0)
                        {
                            var li = links.FirstOrDefault(x => string.Equals(x.ParentEntityKey, entity.Key, StringComparison.OrdinalIgnoreCase));
                            if (li != null)
                            {
                                list.Add(new Entry()
                                {
                                    Key = "*" + entity.Key.ToUpper(),
                                    Parent = entity.Key.ToUpper(),
                                    PrimaryKey = "FLINKID",
                                    ForeignKey = entity.EntryPkFieldName,
                                    TableName = li.TableName
                                });
                            }
                        }
                    }
                };
            // Head rows match the document id through the form's key column, and entry tables are
            // looked up by that same column.
            var prmKey = info.GetForm().PkFieldName;
            // The head gets parent "", which matches the seed key in primarys. Sub-heads and
            // entries name "FBillHead" as parent, so they only run when the head entity's key
            // upper-cases to FBILLHEAD.
            action(p => "", p => prmKey, p => p is HeadEntity);
            action(p => "FBillHead", p => prmKey, p => p is SubHeadEntity);
            // Plain entries exclude head, sub-head and sub-entry types, so no entity is listed
            // twice.
            action(p => "FBillHead", p => prmKey, p => p is EntryEntity && !(p is HeadEntity) && !(p is SubHeadEntity) && !(p is SubEntryEntity));
            // Sub-entries run last because their parent entry's ids must already be collected.
            // They are matched by the parent entry's key column, not the form key.
            action(p => (p as SubEntryEntity).ParentEntityKey, p => (p as SubEntryEntity).ParentEntity.EntryPkFieldName, p => p is SubEntryEntity);
            return list;
        }

        /// <summary>
        /// Passes table, select list, filter and order to SQLScriptServiceHelper.GenInsertSQLScript
        /// and puts each returned statement on its own line.
        /// </summary>
        public static string GenInsertScript(Context context, string tablename, string select, string filter, string order)
        {
            StringBuilder sb = new StringBuilder();
            var map = SQLScriptServiceHelper.GenInsertSQLScript(context, "", tablename, filter, order, "", select, null);
            foreach (var sql in map)
            {
                sb.AppendLine(sql.Value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Resolves the form's metadata by id and delegates to the BusinessInfo overload.
        /// </summary>
        public static string GenFormDeleteScript(Context context, string formId, IEnumerable<object> pks)
        {
            var form = MetaDataServiceHelper.GetFormMetaData(context, formId);
            return GenFormDeleteScript(context, form.BusinessInfo, pks);
        }

        /// <summary>
        /// Walks entities in reverse Entrys order, so later-listed entities are deleted first.
        /// Within an entity, the "_L", split and link tables go before the main table, because
        /// their conditions select from the main table. Every non-sub-entry table is filtered by
        /// the form's key column.
        /// </summary>
        public static string GenFormDeleteScript(Context context, BusinessInfo info, IEnumerable<object> pks)
        {
            StringBuilder sb = new StringBuilder();
            var entrys = info.Entrys.ToList();
            var links = info.GetForm().LinkSet.LinkEntitys;
            entrys.Reverse();
            foreach (var pk in pks)
            {
                foreach (var entity in entrys)
                {
                    var binder = links.FirstOrDefault(p => string.Equals(p.ParentEntityKey, entity.Key, StringComparison.OrdinalIgnoreCase));
                    var main = entity.TableName;
                    if (!string.IsNullOrWhiteSpace(main))
                    {
                        string condition = string.Empty;
                        if (Util.IsNumeric(pk))
                        {
                            condition = $"{info.GetForm().PkFieldName} = {pk}";
                        }
                        else
                        {
                            condition = $"{info.GetForm().PkFieldName} = '{Convert.ToString(pk).Replace("'", "''")}'";
                        }

                        // Sub-entry rows are reached through the parent entry, for example
                        // "FENTRYID IN(SELECT FENTRYID FROM T_ENTRY WHERE FID = 100)".
                        if (entity is SubEntryEntity)
                        {
                            var parent = (entity as SubEntryEntity).ParentEntity;
                            condition = $" {parent.EntryPkFieldName} IN(SELECT {parent.EntryPkFieldName} FROM {parent.TableName} WHERE {condition})";
                        }

                        // For the head, dependents use the key condition itself. Otherwise they go
                        // through the entity's rows, for example "DELETE FROM T_ENTRY_L WHERE
                        // FENTRYID IN(SELECT FENTRYID FROM T_ENTRY WHERE FID = 100);".
                        var dependent = entity is HeadEntity ? condition : $"{entity.EntryPkFieldName} IN(SELECT {entity.EntryPkFieldName} FROM {main} WHERE {condition})";
                        if (entity.Fields.FirstOrDefault(p => p is MultiLangTextField) != null)
                        {
                            sb.AppendFormat("DELETE FROM {0}_L WHERE {1};", main, dependent).AppendLine();
                        }
                        if (entity.SplitTables != null && entity.SplitTables.Count > 0)
                        {
                            foreach (var shard in entity.SplitTables)
                            {
                                sb.AppendFormat("DELETE FROM {0}_{2} WHERE {1};", main, dependent, shard.Suffix).AppendLine();
                            }
                        }
                        if (binder != null)
                        {
                            sb.AppendFormat("DELETE FROM {0} WHERE {1};", binder.TableName, dependent).AppendLine();
                        }
                        sb.AppendFormat("DELETE FROM {0} WHERE {1};", main, condition).AppendLine();
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds fill-in templates from the column catalog: a DELETE with a placeholder condition,
        /// an INSERT with a column list and "&lt;name,type&gt;" value slots, and an UPDATE with the
        /// same slots and a placeholder filter. No statement is run.
        /// </summary>
        public static Dictionary<string, string> GenTempDataScript(Context context, string tablename)
        {
            Dictionary<string, string> dir = new Dictionary<string, string>();
            StringBuilder delsb = new StringBuilder();
            StringBuilder sb = new StringBuilder();
            StringBuilder updsb = new StringBuilder();
            StringBuilder valsb = new StringBuilder();
            delsb.AppendFormat("DELETE FROM [{0}] WHERE <搜索条件>", tablename);
            dir["DELETE"] = delsb.ToString();

            var listParam = new List<SqlParam>();
            listParam.Add<string>("@tablename", tablename);
            string sqlText = "SELECT * FROM KSQL_USERCOLUMNS WHERE TABLE_NAME = @tablename";
            DynamicObjectCollection columns = KSql.ExecuteDynamicObject(context, sqlText, listParam);

            sb.Append("INSERT INTO [").Append(tablename).Append("]").AppendLine()
                .AppendLine("(");
            valsb.Append("VALUES(").AppendLine();
            updsb.Append("UPDATE [").Append(tablename).Append("] SET").AppendLine();

            if (columns.Count > 0)
            {
                foreach (var col in columns)
                {
                    string colname = col["COLUMN_NAME"].ToString();
                    string typename = col["DATA_TYPE"].ToString();
                    int length = Util.Convert<int>(col["DATA_LENGTH"]);
                    int scale = Util.Convert<int>(col["DATA_SCALE"]);
                    int precision = Util.Convert<int>(col["DATA_PRECISION"]);
                    string coltype = "";
                    sb.Append("    [").Append(colname).Append("],").AppendLine();
                    valsb.Append("    <").Append(colname);
                    updsb.Append("    [").Append(colname).Append("] = <").Append(colname);

                    // Unlike GenTableScript, every type is kept here, written in its catalog case.
                    // NUMBER and binary types take DATA_LENGTH, so a VARCHAR FNAME with precision
                    // 50 yields "    <FNAME,VARCHAR(50)>,".
                    switch (typename.ToUpper())
                    {
                        case "NUMBER":
                        case "BINARY":
                        case "RAW":
                        case "VARBINARY":
                        case "LONG RAW":
                            coltype = $"{typename}({length})";
                            break;
                        case "NVARCHAR2":
                        case "VARCHAR2":
                        case "NVARCHAR":
                        case "CHAR":
                        case "NCHAR":
                        case "VARCHAR":
                            coltype = $"{typename}({precision})";
                            break;
                        case "DECIMAL":
                            coltype = $"decimal({precision},{scale})";
                            break;
                        default:
                            coltype = col["DATA_TYPE"].ToString();
                            break;
                    }
                    valsb.Append(",").Append(coltype).Append(">,").AppendLine();
                    updsb.Append(",").Append(coltype).Append(">,").AppendLine();
                }
                // Removes the trailing comma and newline that the last column left in each of the
                // three builders.
                sb.Remove(sb.Length - 1 - Environment.NewLine.Length, 1 + Environment.NewLine.Length);
                valsb.Remove(valsb.Length - 1 - Environment.NewLine.Length, 1 + Environment.NewLine.Length);
                updsb.Remove(updsb.Length - 1 - Environment.NewLine.Length, 1 + Environment.NewLine.Length);
                sb.AppendLine();
                valsb.AppendLine().Append(")");
                updsb.AppendLine();
            }
            updsb.Append("WHERE <过滤条件>");
            // Closes the column list and attaches the VALUES block, giving one INSERT text.
            sb.Append(")").AppendLine().Append(valsb.ToString());
            dir["INSERT"] = sb.ToString();
            dir["UPDATE"] = updsb.ToString();
            return dir;
        }

        /// <summary>
        /// Compared against converted decimal values to spot zero for the "0.00" output.
        /// </summary>
        private static decimal ZERO = 0;

        /// <summary>
        /// One table in the insert walk. Key names its id list in primarys, Parent names the list
        /// that supplies ForeignKey values, and PrimaryKey is the column whose values are collected
        /// for children.
        /// </summary>
        private class Entry
        {
            public string Key { get; set; }
            public string Parent { get; set; }
            public string TableName { get; set; }
            public string PrimaryKey { get; set; }
            public string ForeignKey { get; set; }
        }

        /// <summary>
        /// One result column in the insert walk: its name, upper-case database type name, reader
        /// ordinal and nullability.
        /// </summary>
        private class Column
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public int Index { get; set; }
            public bool IsNull { get; set; }
        }
    }
}
