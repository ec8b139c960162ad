/*
 * Builds a new form that extends an existing one by copying the parent's row from
 * T_META_OBJECTTYPE and its language rows from T_META_OBJECTTYPE_L, rewriting their keys and
 * version, and importing them as metadata scripts. Create copies the rows once. After that, the
 * FormId, Version and Name properties and the two Set overloads edit the copied rows in memory.
 * AddFormPlugIn, AddListPlugIn and AddOperationPlugIn queue plug-in registrations in a shared
 * list. Import must be called last: it renders the main row plus the queued plug-ins into one
 * script and each language row into its own script, and runs them in that order.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.NewCode.Core.Utils;
using System.Text;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.K3.BD.NewCode.Extension.Accessors
{
	/// <summary>
	/// 表单扩展操作器
	/// </summary>
	public class KdFormExtensionAccessor
    {
		/// <summary>
		/// Copied main row of the parent form, rekeyed to the new form; Inherit fills it, and every
		/// property, the Set overloads and ToMetaXml read it.
		/// </summary>
		DynamicObject _km;
		/// <summary>
		/// Copied language rows, one per locale row found for the parent; each becomes one script
		/// in ToLanXml.
		/// </summary>
		DynamicObjectCollection _kl;
		/// <summary>
		/// Metadata of the parent form, used to look up operation ids and to read the form's
		/// InheritId and ElementType.
		/// </summary>
		FormMetadata _mt;
		/// <summary>
		/// Queued plug-in registrations; each dictionary holds Type (Form, List or Operation),
		/// OrderId and ClassName, plus Id for operations.
		/// </summary>
		List<Dictionary<String, String>> _ins;
		/// <summary>
		/// 上下文
		/// </summary>
		public Context Context { get; }
		/// <summary>
		/// 父表单标识
		/// </summary>
		public String FormId
        {
			get => Get<String>("FID");
			set
            {
				if (String.IsNullOrWhiteSpace(value))
				{
					throw new ArgumentNullException(nameof(FormId));
				}

				// Mode 2 writes FID into the main row and every language row, so they all stay
				// keyed to the same form.
				Set("FID", value, 2);
			}
		}
		/// <summary>
		/// 版本号
		/// </summary>
		public String Version
		{
			get => Get<String>("FVERSION");
			set
			{
				if (String.IsNullOrWhiteSpace(value))
				{
					throw new ArgumentNullException(nameof(Version));
				}

				// Only the main row changes; FMAINVERSION is kept equal to FVERSION, as Inherit
				// also sets it.
				Set("FVERSION", value, 0);
				Set("FMAINVERSION", value, 0);
			}
		}
		/// <summary>
		/// 名称
		/// </summary>
		public String Name
		{
			// Reads the language row whose FLOCALEID is 2052; returns null if the parent had no
			// such row.
			get => Get<String>("FNAME", 2052);
			set
			{
				if (String.IsNullOrWhiteSpace(value))
				{
					throw new ArgumentNullException(nameof(Name));
				}

				// Does nothing when no row with locale 2052 exists, so the name change is dropped
				// without an error.
				Set("FNAME", 2052, value);
			}
		}
		private KdFormExtensionAccessor(Context context, String inherit, String formId)
        {
			if(String.IsNullOrWhiteSpace(inherit))
            {
				throw new ArgumentNullException(nameof(inherit));
            }
			if (String.IsNullOrWhiteSpace(formId))
			{
				throw new ArgumentNullException(nameof(formId));
			}

			_ins = new List<Dictionary<String, String>>();
			Context = context;
			// Inherit throws when the parent row is missing, so the parent metadata is only
			// fetched for a form that exists.
			Inherit(context, inherit, formId);

			// Metadata is loaded for the parent id; AddOperationPlugIn and ToMetaXml depend on it.
			_mt = MetaDataServiceHelper.GetFormMetaData(Context, inherit);
		}
		
		/// <summary>
		/// 创建表单
		/// </summary>
		/// <param name="context">上下文</param>
		/// <param name="inherit">继承表单ID</param>
		/// <param name="formId">新表单ID</param>
		/// <returns>表单操作示例</returns>
		public static KdFormExtensionAccessor Create(Context context, String inherit, String formId)
        {
			return new KdFormExtensionAccessor(context, inherit, formId);
		}

		/// <summary>
		/// 删除业务对象
		/// </summary>
		/// <param name="context">上下文</param>
		/// <param name="formId">表单标识</param>
		public static void Delete(Context context, String formId)
        {
			// Works only through the platform service and touches no instance state, so no
			// accessor is needed to delete a form.
			MetaDataServiceHelper.Delete(context, formId, null);
		}

		/// <summary>
		/// 执行插入
		/// </summary>
		public void Import()
		{
			var error = String.Empty;
			var mtxml = ToMetaXml();
			// The main-row script runs first as .dym, so language rows are only imported after it
			// succeeds.
			if (!DataCenterService.DoParseAndRunScript(Context, ".dym", mtxml.ToString(), out error, ParseMetaDataFileType.Auto, false, null, ""))
			{
				throw new Exception(error);
			}

			var lans = ToLanXml();
			foreach (var i in lans)
			{
				// Each language row runs as its own .dymx script; the loop stops at the first
				// failure and throws its error text, without undoing scripts already run.
				if (!DataCenterService.DoParseAndRunScript(Context, ".dymx", i.ToString(), out error, ParseMetaDataFileType.Auto, false, null, ""))
				{
					throw new Exception(error);
				}
			}
			
		}
		/// <summary>
		/// Loads the parent's rows and rewrites them in memory for the new form; nothing is written
		/// to the database here.
		/// </summary>
		void Inherit(Context context, String inherit, String formId)
        {
			var sqlParams = new List<SqlParam>();
			sqlParams.Add<String>("@formId", inherit);
			var ksql = "SELECT * FROM T_META_OBJECTTYPE WHERE FID = @formId";
			var km = KSql.ExecuteDynamicObject(context, ksql, sqlParams).FirstOrDefault();
			if(km == null)
            {
				throw new Exception($"未找到标识为{inherit}的表单！");
            }

			ksql = "SELECT * FROM T_META_OBJECTTYPE_L WHERE FID = @formId";
			// Reuses the same parameter list, so @formId still holds the parent id here.
			var kl = KSql.ExecuteDynamicObject(context, ksql, sqlParams);
			km["FID"] = formId;
			// The version is a 17-digit local timestamp running from the year down to
			// milliseconds, so each accessor created at a different moment gets a distinct
			// version.
			km["FVERSION"] = DateTime.Now.ToString("yyyyMMddHHmmssfff");
			// Kernel XML is reset to an empty FormMetadata; ToMetaXml supplies the delta content
			// at import.
			km["FKERNELXML"] = "<FormMetadata></FormMetadata>";
			km["FBASEOBJECTID"] = inherit;
			km["FSUPPLIERNAME"] = "BRIRENO";
			// Prepends the parent to its own inherit path. For parent A with an empty path this
			// gives ",A,"; with path ",B," it gives ",A,B,".
			km["FINHERITPATH"] = "," + inherit + (String.IsNullOrWhiteSpace((String)km["FINHERITPATH"]) ? "," : km["FINHERITPATH"]);
			km["FPASSWORD"] = null;
			km["FMODIFIERID"] = 16394;
			km["FMODIFYDATE"] = DateTime.Now;
			km["FCOMPUTERINFO"] = "127.0.0.1;NORDALOR";
			km["FPACKAGEID"] = "";
			km["FMAINVERSION"] = km["FVERSION"];
			kl.ForEach(p =>
			{
				// Each copied language row gets a new GUID, because FPKID is the key ToLanXml uses
				// for that table.
				p["FPKID"] = Guid.NewGuid().ToString();
				p["FID"] = formId;
				p["FKERNELXMLLANG"] = null;
			});
			_km = km;
			_kl = kl;
		}
		/// <summary>
		/// 添加表单扩展脚本
		/// </summary>
		/// <param name="cls">脚本类型名称</param>
		public void AddFormPlugIn(String cls)
        {
			// Form plug-ins are always given order 9; ToMetaXml emits them under FormPlugins.
			_ins.Add(new Dictionary<String, String>
			{
				{ "Type", "Form" },
				{ "OrderId", "9" },
				{ "ClassName", cls }
			});
		}
		/// <summary>
		/// 添加列表扩展脚本
		/// </summary>
		/// <param name="cls">脚本类型名称</param>
		public void AddListPlugIn(String cls)
        {
			_ins.Add(new Dictionary<String, String>
			{
				{ "Type", "List" },
				{ "OrderId", "9" },
				{ "ClassName", cls }
			});
		}

		/// <summary>
		/// 添加操作扩展脚本
		/// </summary>
		/// <param name="op">操作Id</param>
		/// <param name="cls">脚本类型名称</param>
		public void AddOperationPlugIn(String op, String cls)
        {
			// The operation is found by its name in the parent's metadata, and its element Id is
			// stored because the script refers to the operation by oid.
			var formOp = _mt.BusinessInfo.GetForm().FormOperations.FirstOrDefault(p => p.Operation == op);
			if (formOp == null)
            {
				throw new Exception($"未找到名称为 {op} 的操作！");
            }

			_ins.Add(new Dictionary<String, String>
			{
				{ "Type", "Operation" },
				{ "Id", formOp.Id },
				{ "OrderId", "9" },
				{ "ClassName", cls }
			});
		}
		T Get<T>(String name)
        {
			return _km.Get<T>(name);
        }
		T Get<T>(String name, Int32 localeId)
        {
			// The first language row matching localeId is used; if no row matches, default(T) is
			// returned.
			var km = _kl.FirstOrDefault(p => p.Get<Int32>("FLOCALEID") == localeId);
			if (km != null)
			{
				return km.Get<T>(name);
			}

			return default(T);
		}
		/// <summary>
		/// 赋值
		/// </summary>
		/// <param name="name">名称</param>
		/// <param name="localeId">国际化语言Id</param>
		/// <param name="value">值</param>
		public void Set(String name, int localeId, Object value)
        {
			var km = _kl.FirstOrDefault(p => p.Get<Int32>("FLOCALEID") == localeId);
			if (km != null)
            {
				km[name] = value;
			}
		}
		/// <summary>
		/// 赋值
		/// </summary>
		/// <param name="name">名称</param>
		/// <param name="value">值</param>
		/// <param name="adr">所在位置 0主列 1子列 2主列与子列同时设置</param>
		public void Set(String name, Object value, Int32 adr = 0)
        {
			// adr 0 writes the main row, 1 writes every language row and 2 writes both; any other
			// value writes nothing.
			if(adr == 0 || adr == 2)
            {
				_km[name] = value;
			}
			if(adr == 1 || adr == 2)
            {
				_kl.ForEach(p => p[name] = value);
			}
		}

		StringBuilder ToMetaXml()
        {
			// Produces the main-row script: the table key and column values from _km, then a
			// FKERNELXML delta that edits the parent's Form element (oid = InheritId) and adds the
			// queued plug-ins.
			var form = _mt.BusinessInfo.GetForm();
			var sb = new StringBuilder();
			sb.AppendLine($"<MetaData businessObjectId=\"{FormId}\" TableName=\"T_META_OBJECTTYPE\">");
			sb.AppendLine("  <TablePK>");
			sb.AppendLine($"    <Column Name=\"FID\" Value=\"{FormId}\" Type=\"VARCHAR2\" />");
			sb.AppendLine("  </TablePK>");
			sb.AppendLine("  <SQLData>");
			sb.AppendLine("    <Comment>");
			sb.AppendLine($"      <FID>{FormId}</FID>");
			sb.AppendLine($"      <FMODELTYPEID>{_km["FMODELTYPEID"]}</FMODELTYPEID>");
			sb.AppendLine($"      <FSUBSYSID>{_km["FSUBSYSID"]}</FSUBSYSID>");
			sb.AppendLine($"      <FMODELTYPESUBID>{_km["FMODELTYPESUBID"]}</FMODELTYPESUBID>");
			sb.AppendLine($"      <FVERSION>{Version}</FVERSION>");
			sb.AppendLine($"      <FISTEMPLATE>0</FISTEMPLATE>");
			sb.AppendLine($"      <FBASEOBJECTID>{_km["FBASEOBJECTID"]}</FBASEOBJECTID>");
			sb.AppendLine($"      <FDEVTYPE>2</FDEVTYPE>");
			sb.AppendLine($"      <FSUPPLIERNAME>{_km["FSUPPLIERNAME"]}</FSUPPLIERNAME>");
			sb.AppendLine($"      <FPASSWORD></FPASSWORD>");
			sb.AppendLine($"      <FINHERITPATH>{_km["FINHERITPATH"]}</FINHERITPATH>");
			sb.AppendLine($"      <FMODIFIERID>{_km["FMODIFIERID"]}</FMODIFIERID>");
			// FMODIFYDATE must hold a DateTime at this point; Inherit sets one, and this cast
			// throws if Set has replaced it with another type.
			sb.AppendLine($"      <FMODIFYDATE>{((DateTime)_km["FMODIFYDATE"]).ToString("yyyy-MM-dd HH:mm:ss.fff")}</FMODIFYDATE>");
			sb.AppendLine($"      <FCOMPUTERINFO>{_km["FCOMPUTERINFO"]}</FCOMPUTERINFO>");
			sb.AppendLine($"      <FMAINVERSION>{_km["FMAINVERSION"]}</FMAINVERSION>");
			sb.AppendLine("    </Comment>");
			sb.AppendLine("  </SQLData>");
			sb.AppendLine("  <XmlData ColName=\"FKERNELXML\">");
			sb.AppendLine("    <Comment>");
			sb.AppendLine("      <FormMetadata>");
			sb.AppendLine("        <BusinessInfo>");
			sb.AppendLine("          <BusinessInfo>");
			sb.AppendLine("            <Elements>");
			sb.AppendLine($"              <Form action=\"edit\" oid=\"{form.InheritId}\" ElementType=\"{form.ElementType}\" ElementStyle=\"0\">");
			sb.AppendLine($"                <Id>{FormId}</Id>");
			// Each plug-in group is written only when it has entries, so an accessor with no
			// plug-ins yields a Form element holding just its Id.
			var fIns = _ins.Where(p => p["Type"] == "Form").ToList();
			if (fIns != null && fIns.Count > 0)
            {
				sb.AppendLine("          <FormPlugins>");
				foreach (var i in fIns)
                {
					sb.AppendLine("            <PlugIn ElementType=\"0\" ElementStyle=\"0\">");
					// Class names are XML-escaped so characters such as & or < don't break the
					// script.
					sb.AppendLine($"              <ClassName>{System.Security.SecurityElement.Escape(i["ClassName"])}</ClassName>");
					sb.AppendLine($"              <OrderId>{i["OrderId"]}</OrderId>");
					sb.AppendLine("            </PlugIn>");
				}
				sb.AppendLine("          </FormPlugins>");
			}
			var lIns = _ins.Where(p => p["Type"] == "List").ToList();
			if (lIns != null && lIns.Count > 0)
			{
				sb.AppendLine("          <ListPlugins>");
				foreach (var i in lIns)
				{
					sb.AppendLine("            <PlugIn ElementType=\"0\" ElementStyle=\"0\">");
					sb.AppendLine($"              <ClassName>{System.Security.SecurityElement.Escape(i["ClassName"])}</ClassName>");
					sb.AppendLine($"              <OrderId>{i["OrderId"]}</OrderId>");
					sb.AppendLine("            </PlugIn>");
				}
				sb.AppendLine("          </ListPlugins>");
			}
			var oIns = _ins.Where(p => p["Type"] == "Operation").ToList();
			if (oIns != null && oIns.Count > 0)
			{
				sb.AppendLine("                <FormOperations>");
				foreach (var i in oIns)
				{
					// Each operation plug-in gets its own FormOperation element keyed by the
					// stored Id, even when two plug-ins target the same operation.
					sb.AppendLine($"                  <FormOperation action=\"edit\" oid=\"{i["Id"]}\">");
					sb.AppendLine($"                    <ServicePlugins>");
					sb.AppendLine($"                      <PlugIn ElementType=\"0\" ElementStyle=\"0\">");
					sb.AppendLine($"                        <ClassName>{System.Security.SecurityElement.Escape(i["ClassName"])}</ClassName>");
					sb.AppendLine($"                        <OrderId>{i["OrderId"]}</OrderId>");
					sb.AppendLine($"                      </PlugIn>");
					sb.AppendLine($"                    </ServicePlugins>");
					sb.AppendLine($"                  </FormOperation>");
				}
				sb.AppendLine("                </FormOperations>");
			}
			sb.AppendLine("              </Form>");
			sb.AppendLine("            </Elements>");
			sb.AppendLine("          </BusinessInfo>");
			sb.AppendLine("        </BusinessInfo>");
			sb.AppendLine("      </FormMetadata>");
			sb.AppendLine("    </Comment>");
			sb.AppendLine("  </XmlData>");
			sb.AppendLine("</MetaData>");
			return sb;
		}
		/// <summary>
		/// Builds one script per language row, keyed by its new FPKID; FKERNELXMLLANG is written
		/// empty, matching the null set in Inherit.
		/// </summary>
		List<StringBuilder> ToLanXml() 
		{
			var list = new List<StringBuilder>();
			foreach (var km in _kl)
            {
				var sb = new StringBuilder();
				sb.AppendLine($"<MetaData businessObjectId=\"{FormId}\" TableName=\"T_META_OBJECTTYPE_L\">");
				sb.AppendLine("  <TablePK>");
				sb.AppendLine($"    <Column Name=\"FPKID\" Value=\"{km["FPKID"]}\" Type=\"VARCHAR2\" />");
				sb.AppendLine("  </TablePK>");
				sb.AppendLine("  <SQLData>");
				sb.AppendLine("    <Comment>");
				sb.AppendLine($"      <FPKID>{km["FPKID"]}</FPKID>");
				sb.AppendLine($"      <FID>{FormId}</FID>");
				sb.AppendLine($"      <FLOCALEID>{km["FLOCALEID"]}</FLOCALEID>");
				// Convert.ToString turns a null name into an empty string before it is escaped.
				sb.AppendLine($"      <FNAME>{System.Security.SecurityElement.Escape(Convert.ToString(km["FNAME"]))}</FNAME>");
				sb.AppendLine($"      <FKERNELXMLLANG></FKERNELXMLLANG>");
				sb.AppendLine("    </Comment>");
				sb.AppendLine("  </SQLData>");
				sb.AppendLine("</MetaData>");
				list.Add(sb);
			}
			return list;
		}
    }
}
