/*
 * Drives one Kingdee BOS bill form on the server, so code can create, fill, convert and persist a
 * bill without a client screen. An instance gets its view and model from Creator, Load or the
 * instance Push, any of which may swap the stored Context for a copy bound to another
 * organization. The TrySet/TryGet and entry-row methods then read and write that model. Draft,
 * Save, Submit, Audit and UnAudit hand its data package or primary key to
 * BusinessDataServiceHelper. The static members run the same operations straight from a form ID
 * plus packages or keys, add code-to-key lookups, and send typed data objects to a resolved
 * MetadataStoreAction handler; Dispose closes the view and releases the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.NewCode.Core.Diagnostics;
using Kingdee.K3.BD.NewCode.Core.DependencyInjection;
using Kingdee.K3.BD.NewCode.Core.Rivulet;
using Kingdee.K3.BD.NewCode.Core.Utils;

namespace Kingdee.K3.BD.NewCode.Extension.Accessors
{
    /// <summary>
    /// 存储对象的数据包管理器。
    /// 这几个功能：
    /// 1. 加载对象，或者新建对象，并管理对象包；
    /// 2. 设置指定字段为指定的值；
    /// 3. 保存对象，设置单据头（含自定义）信息；
    /// 4. 保存对象，新建/追加/修改单据体（含自定义）信息；
    /// 5. 提交、审核对象。
    /// </summary>
    public partial class MetadataStoreAccessor : IDisposable
    {
        /// <summary>
        /// 获取或设置当前对象。
        /// 元数据。
        /// </summary>
        public FormMetadata Form
        {
            // Filled by Creator, and so also by Load and the instance Push, from the metadata
            // service for the requested form ID. It stays null until one of those runs, and each
            // later Creator call replaces it.
            get;
            private set;
        }

        /// <summary>
        /// 获取或设置当前对象。
        /// 业务窗体ID。
        /// </summary>
        public string FormId
        {
            // Records the form ID last passed to Creator. The accessor overload of Automation
            // reads it to choose a schema, so it is null until Creator has run.
            get;
            private set;
        }

        /// <summary>
        /// 获取或设置当前对象。
        /// 视图接口。
        /// </summary>
        public IBillView View
        {
            // Built by Creator from the open parameter. Every instance method that reads fields,
            // touches entries or runs Draft, Save, Submit, Audit or UnAudit dereferences it, so
            // Creator, Load or Push must run first.
            get;
            private set;
        }

        /// <summary>
        /// 获取或设置当前对象。
        /// 模型接口。
        /// </summary>
        public IBillModel Model
        {
            // Taken from View.Model in Creator. Load fills it from storage by primary key, Push
            // replaces its DataObject with the converted package, and the field and entry methods
            // write into it.
            get;
            private set;
        }

        /// <summary>
        /// 获取或设置存储包的上下文组织
        /// </summary>
        public Context Context
        {
            // Starts as the constructor's context and is replaced by Reset when Creator is asked
            // for a different organization. Every later call on this instance uses the replaced
            // context, including metadata reads, lookups and saves.
            get;
            private set;
        }


        /// <summary>
        /// Logger for the instance methods. Messages are passed as lambdas to log.d and exceptions
        /// to log.e.
        /// </summary>
        private Kingdee.K3.BD.NewCode.Core.Diagnostics.Log log = new Kingdee.K3.BD.NewCode.Core.Diagnostics.Log(nameof(MetadataStoreAccessor));

        /// <summary>
        /// Static logger for the static methods, because they have no instance and cannot use the
        /// per-instance log field.
        /// </summary>
        private static readonly Kingdee.K3.BD.NewCode.Core.Diagnostics.Log logc = new Kingdee.K3.BD.NewCode.Core.Diagnostics.Log(nameof(MetadataStoreAccessor));

        /// <summary>
        /// 新建数据包管理器，使用指定的上下文。
        /// 用于读取元数据。
        /// </summary>
        /// <param name="context">上下文。</param>
        public MetadataStoreAccessor(Context context)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));

            // Only the context is stored here. No metadata, view or model exists yet, so a field
            // or save method called before Creator, Load or Push will fail on a null View or
            // Model.
            log.d(() => "New MetadataStoreAction");

            // 保存上下文。
            this.Context = context;
        }

        /// <summary>
        /// 创建一个新的组织上下文组织。
        /// </summary>
        /// <param name="orgId">组织内码。</param>
        private void Reset(long orgId)
        {
            log.d(() => $"Call Reset: {nameof(orgId)}={orgId}, current={Context.CurrentOrganizationInfo.ID}");

            // Builds a new Context that copies each session property listed below from the current
            // one. It differs only in OrganizationInfo, which carries the requested ID, the fixed
            // name 虚拟组织, and the old organization's function IDs and accounting type. Example:
            // with the current organization 1, Reset(100) keeps user, database, locale and time
            // zone unchanged and yields CurrentOrganizationInfo.ID = 100.
            Context context = new Context
            {
                CallerName = Context.CallerName,
                CallStack = Context.CallStack,
                ClientInfo = Context.ClientInfo,
                ClientType = Context.ClientType,
                ComputerName = Context.ComputerName,
                ConsoleFormId = Context.ConsoleFormId,
                ConsolePageId = Context.ConsolePageId,
                CreateContextGuid = Context.CreateContextGuid,
                CurrentOrganizationInfo = new OrganizationInfo
                {
                    ID = orgId,
                    Name = "虚拟组织",
                    FunctionIds = Context.CurrentOrganizationInfo.FunctionIds,
                    AcctOrgType = Context.CurrentOrganizationInfo.AcctOrgType
                },
                CurrentServerName = Context.CurrentServerName,
                CurrentUserTimeZone = Context.CurrentUserTimeZone,
                CustomName = Context.CustomName,
                DatabaseCategory = Context.DatabaseCategory,
                DatabaseType = Context.DatabaseType,
                DataCenterName = Context.DataCenterName,
                DBId = Context.DBId,
                DisplayVersion = Context.DisplayVersion,
                EntryRole = Context.EntryRole,
                GateWayIp = Context.GateWayIp,
                GDCID = Context.GDCID,
                IpAddress = Context.IpAddress,
                IsCH_ZH_AutoTrans = Context.IsCH_ZH_AutoTrans,
                IsMultiOrg = Context.IsMultiOrg,
                IsStartTimeZoneTransfer = Context.IsStartTimeZoneTransfer,
                KDPassportId = Context.KDPassportId,
                LightApp = Context.LightApp,
                LogDBContext = Context.LogDBContext,
                LogDbId = Context.LogDbId,
                LoginName = Context.LoginName,
                LogLocale = Context.LogLocale,
                ModuleName = Context.ModuleName,
                NetCtrlMonitorIDForDataCenterM = Context.NetCtrlMonitorIDForDataCenterM,
                QueryDBId = Context.QueryDBId,
                Region = Context.Region,
                Salt = Context.Salt,
                ServerUrl = Context.ServerUrl,
                ServiceType = Context.ServiceType,
                SysLanguages = Context.SysLanguages,
                SystemTimeZone = Context.SystemTimeZone,
                TenantId = Context.TenantId,
                TransIsolationLevel = Context.TransIsolationLevel,
                UseLanguages = Context.UseLanguages,
                UserAuthenticationMethod = Context.UserAuthenticationMethod,
                UserEmail = Context.UserEmail,
                UserId = Context.UserId,
                UserLocale = Context.UserLocale,
                UserLoginType = Context.UserLoginType,
                UserName = Context.UserName,
                UserPhone = Context.UserPhone,
                UserToken = Context.UserToken,
                UserTransactionId = Context.UserTransactionId,
                UserX509Certificate = Context.UserX509Certificate,
                WeiboAuthInfo = Context.WeiboAuthInfo,
            };

            // The swap lasts for this accessor's lifetime. Later Creator, Load and save calls run
            // under the new organization until another Reset replaces it again.
            Context = context;
        }

        /// <summary>
        /// 新建单据视图：使用指定的组织，按单据类型打开单据。
        /// </summary>
        /// <param name="orgId">组织内码。</param>
        /// <param name="formId">单据编码。</param>
        /// <param name="objectId">单据类型。</param>
        public void Creator(long orgId, string formId, string objectId)
        {
            // 校验参数。
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));

            // formId must not be blank. orgId 0 and a blank objectId are accepted; the blank
            // objectId becomes the default bill type passed to OpenParameterCreator.
            log.d(() => $"Call Creator: {nameof(orgId)}={orgId}, {nameof(formId)}={formId}, {nameof(objectId)}={objectId}");

            // 切换组织。
            if (orgId != 0 && orgId != Context.CurrentOrganizationInfo.ID)
            {
                // The organization changes only when orgId is nonzero and differs from the current
                // one. Example: under organization 1, Creator(100, ...) resets to 100; a later
                // Creator(0, ...) or Creator(100, ...) keeps 100 and does not call Reset.
                Reset(orgId);
            }

            // 获取元数据。
            Form = MetaDataServiceHelper.GetFormMetaData(Context, formId);
            // Form and FormId are overwritten on each call, so one accessor holds a single bill at
            // a time. A second Creator call also builds a new view without closing the previous
            // one.
            FormId = formId;

            // 打开参数。
            BillOpenParameter openParameter = OpenParameterCreator(Context, Form, objectId);

            // 新建视图。
            View = new BillView(openParameter);
            // The view is built from a parameter whose plug-ins have already received PreOpenForm.
            // Model is captured here so the field and entry methods can use it directly.
            Model = View.Model;
        }

        #region 加载数据操作
        /// <summary>
        /// 加载已经存在的数据。
        /// </summary>
        /// <param name="formId">单据编码。</param>
        /// <param name="pkId">单据内码</param>
        public void Load(string formId, object pkId)
        {
            // 校验参数。
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));
            Assert.ArgumentNotNull(pkId, nameof(pkId));

            // Creator is called with the current organization ID, so Load never switches
            // organization, and with a blank bill type. The new view starts in add-new state
            // before Model.Load replaces its data with the stored bill whose primary key is pkId.
            // Because the metadata is fetched again inside Creator, Form ends up holding that
            // second result.
            log.d(() => $"Call Load: {nameof(formId)}={formId}, {nameof(pkId)}={pkId}");

            // 获取元数据。
            Form = MetaDataServiceHelper.GetFormMetaData(Context, formId);
            // 新建视图。
            Creator(Context.CurrentOrganizationInfo.ID, formId, "");
            // 加载对象。
            Model.Load(pkId);
        }
        #endregion

        #region 选单操作
        /// <summary>
        /// 选单到指定的单据
        /// </summary>
        /// <param name="orgId">目标单据组织内码</param>
        /// <param name="srcFormId">源单编码</param>
        /// <param name="tarFormId">目标单据编码</param>
        /// <param name="srcRows">要转换的源单数据行，Item1 行ID，Item2 行分录</param>
        /// <param name="srcEntityKey">选择的行所属单据体分录</param>
        /// <param name="tarBillTypeId">目标单据类型ID</param>
        public void Push(long orgId, string srcFormId, string tarFormId, List<Tuple<string, string>> srcRows, string srcEntityKey, string tarBillTypeId)
        {
            // 校验参数。
            Assert.ArgumentNotZero(orgId, nameof(orgId));
            Assert.ArgumentNotNullOrWhiteSpace(srcFormId, nameof(srcFormId));
            Assert.ArgumentNotNullOrWhiteSpace(tarFormId, nameof(tarFormId));
            Assert.ArgumentNotNull(srcRows, nameof(srcRows));
            Assert.ArgumentNotZero(srcRows.Count, "srcRows.Count");
            Assert.ArgumentNotNullOrWhiteSpace(srcEntityKey, nameof(srcEntityKey));
            Assert.ArgumentNotNullOrWhiteSpace(tarBillTypeId, nameof(tarBillTypeId));

            // Organization 0, an empty row list and blank keys are all rejected before any work.
            // Each tuple is logged as Item1-Item2, joined by semicolons; rows (A, 5) and (A, 6)
            // print as A-5;A-6.
            log.d(() => $"Call Push: {nameof(orgId)}={orgId}, {nameof(srcFormId)}={srcFormId}, {nameof(tarFormId)}={tarFormId}, {nameof(srcRows)}={String.Join(";", srcRows.Select(p => p.Item1 + "-" + p.Item2))}, {nameof(srcEntityKey)}={srcEntityKey}, {nameof(tarBillTypeId)}={tarBillTypeId}");

            var rows = new List<ListSelectedRow>();

            foreach (var row in srcRows)
            {
                // Each tuple becomes one selected row. Item1 and Item2 are the first two
                // constructor arguments, which the parameter doc names as row ID and entry ID; 0
                // and the source form ID follow. EntryEntityKey names the source entry those entry
                // IDs belong to.
                rows.Add(new ListSelectedRow(row.Item1, row.Item2, 0, srcFormId)
                {
                    EntryEntityKey = srcEntityKey,
                });
            }

            var customParams = new Dictionary<string, object>();

            // The first PushArgs argument is null, so the third Push overload sees no conversion
            // rule and chooses the default one. The target bill type and organization come from
            // the caller, and CustomParams starts as an empty dictionary.
            var pushArgs = new PushArgs(null, rows.ToArray())
            {
                TargetBillTypeId = tarBillTypeId,
                TargetOrgId = orgId,
                CustomParams = customParams,
            };

            // Continues through the middle overload, which supplies the operate option.
            Push(srcFormId, tarFormId, pushArgs);
        }

        /// <summary>
        /// 选单到指定的单据
        /// </summary>
        /// <param name="srcFormId">源单编码</param>
        /// <param name="tarFormId">目标单据编码</param>
        /// <param name="pushArgs">转换参数</param>
        public void Push(string srcFormId, string tarFormId, PushArgs pushArgs)
        {
            // 校验参数。
            Assert.ArgumentNotNullOrWhiteSpace(srcFormId, nameof(srcFormId));
            Assert.ArgumentNotNullOrWhiteSpace(tarFormId, nameof(tarFormId));
            Assert.ArgumentNotNull(pushArgs, nameof(pushArgs));

            // Adds only a plain OperateOption.Create() with no flags set. It does not use
            // OperateOptionCreator, so warnings, interaction and scope checks keep their platform
            // defaults during the conversion.
            log.d(() => $"Call Push: {nameof(srcFormId)}={srcFormId}, {nameof(tarFormId)}={tarFormId}, [{nameof(PushArgs)}]{pushArgs}");

            // 外部调用。
            Push(srcFormId, tarFormId, pushArgs, OperateOption.Create());
        }

        /// <summary>
        /// 选单到指定的单据
        /// </summary>
        /// <param name="srcFormId">源单编码</param>
        /// <param name="tarFormId">目标单据编码</param>
        /// <param name="pushArgs">转换参数</param>
        /// <param name="option">操作参数。</param>
        public void Push(string srcFormId, string tarFormId, PushArgs pushArgs, OperateOption option)
        {
            // 校验参数。
            Assert.ArgumentNotNullOrWhiteSpace(srcFormId, nameof(srcFormId));
            Assert.ArgumentNotNullOrWhiteSpace(tarFormId, nameof(tarFormId));
            Assert.ArgumentNotNull(pushArgs, nameof(pushArgs));
            Assert.ArgumentNotNull(option, nameof(option));

            log.d(() => $"Call Push: {nameof(srcFormId)}={srcFormId}, {nameof(tarFormId)}={tarFormId}, [{nameof(PushArgs)}]{nameof(pushArgs)}, [{nameof(OperateOption)}]{nameof(option)}");

            #region 转换预处理

            // Rule choice when none is supplied: the first rule that is default and visible, else
            // the first default rule even if invisible, else a logged exception. Example: for
            // rules A (default, invisible) and B (default, visible), B is chosen; with only A, A
            // is chosen; with no default rule at all, the "not found" exception is thrown.
            if (pushArgs.ConvertRule == null)
            {
                var rules = ConvertServiceHelper.GetConvertRules(Context, srcFormId, tarFormId);

                // 指定默认选单流程。
                ConvertRuleElement rule = rules.FirstOrDefault(p => p.IsDefault && !p.Invisible);
                if (rule == null)
                {
                    rule = rules.FirstOrDefault(p => p.IsDefault);
                }

                if (rule == null)
                {
                    var ex = new Exception(ResManager.LoadKDString("未找到默认选单流程！",
                    "ba7d805e5bdb412f",
                    "APP_ISVPAAC2016062210550",
                    new object[0]));
                    log.e(ex);
                    throw ex;
                }
                else
                {
                    log.d(() => $"Set PushArgs.ConvertRule: Id={rule.Id}, Key={rule.Key}, Name={rule.Name}");
                }

                // The chosen rule is written back into the caller's PushArgs. Reusing that object
                // therefore takes the else branch and skips the lookup.
                pushArgs.ConvertRule = rule;
            }
            else
            {
                // 指定默认选单流程。
                ConvertRuleElement rule = pushArgs.ConvertRule;

                log.d(() => $"PushArgs.ConvertRule: Id={rule.Id}, Key={rule.Key}, Name={rule.Name}");
            }
            #endregion

            log.d(() => $"Call ConvertServiceHelper.Push");

            // 根据指定的转换流程进行自动转换。
            var pushResult = ConvertServiceHelper.Push(Context, pushArgs, option);
            // On failure the validation errors are merged into the operate result, so
            // GetFailResult also returns their messages. The messages are joined one per line into
            // the thrown and logged exception.
            if (!pushResult.IsSuccess)
            {
                pushResult.MergeValidateErrors();
                var ex = new Exception(string.Join(Environment.NewLine, pushResult.OperateResult.GetFailResult().Select(p => p.Message)));
                log.e(ex);
                throw ex;
            }

            log.d(() => $"Call ConvertServiceHelper.Push End");

            // Only each converted target's DataEntity is kept; the rest of the target wrapper is
            // dropped.
            List<DynamicObject> convertDataList = pushResult.TargetDataEntities.Select(p => p.DataEntity).ToList();
            // 有下推多张目标单的情况？？
            if (convertDataList.Count > 1)
            {
                // More than one target package is refused, because the accessor can hold only one
                // bill in its model.
                var ex = new Exception(ResManager.LoadKDString("不支持单据拆分！",
                "30284eb0a4774dde",
                "APP_ISVPAAC2016062210550",
                new object[0]));
                log.e(ex);
                throw ex;
            }

            // With no targets, FirstOrDefault returns null and that null is assigned to
            // Model.DataObject. Creator then opens the target form under pushArgs.TargetOrgId,
            // switching organization only when that ID is nonzero and differs, with a blank bill
            // type. The converted package then replaces the new view's data.
            var data = convertDataList.FirstOrDefault();

            // 进行加载。
            Creator(pushArgs.TargetOrgId, tarFormId, "");
            // 加载对象。
            Model.DataObject = data;
        }

        /// <summary>
        /// 创建转换元数据的参数。
        /// </summary>
        /// <param name="context">创建上下文。</param>
        /// <param name="metadata">窗体元数据。</param>
        /// <param name="billTypeId">单据类型。</param>
        protected BillOpenParameter OpenParameterCreator(Context context, FormMetadata metadata, string billTypeId = "")
        {
            // Builds the open parameter for a new bill in add-new state. It takes the form ID and
            // layout ID from the metadata, a fresh GUID page ID on every call, no primary key, no
            // parent and an empty group and business flow. billTypeId becomes the default bill
            // type, and its default of "" leaves that unset.
            log.d(() => $"Call OpenParameterCreator: [{nameof(Context)}]{nameof(context)}, [{nameof(FormMetadata)}]{nameof(metadata)}, billTypeId={billTypeId}");

            // 获取业务对象模型服务端动态表单。
            Form form = metadata.BusinessInfo.GetForm();

            // 主键参数。
            BillOpenParameter openParameter = new BillOpenParameter(form.Id, metadata.GetLayoutInfo().Id);
            // 先赋值这几个
            openParameter.Context = context;
            openParameter.ServiceName = form.FormServiceName;
            openParameter.PageId = Guid.NewGuid().ToString();
            openParameter.FormMetaData = metadata;
            openParameter.Status = OperationStatus.ADDNEW;

            openParameter.PkValue = null; // 主键值。
            openParameter.CreateFrom = CreateFrom.Default;
            openParameter.GroupId = ""; // 物料分组字段
            openParameter.ParentId = 0; // 上级单据。
            openParameter.DefaultBillTypeId = billTypeId; // 单据类型Id。
            openParameter.DefaultBusinessFlowId = ""; // 业务流程Id。

            // This custom flag is set to false before any plug-in receives the parameter in
            // PreOpenForm.
            openParameter.SetCustomParameter("ShowConfirmDialogWhenChangeOrg", (object)false);

            // The form's plug-ins are created here and stored on the parameter under
            // FormConst.PlugIns. Each then receives PreOpenForm, in list order, with one shared
            // event-args object, so one plug-in's changes to the parameter are visible to the
            // next.
            List<AbstractDynamicFormPlugIn> plugs = form.CreateFormPlugIns(); // 套件扩展插件。
            openParameter.SetCustomParameter(FormConst.PlugIns, plugs);

            PreOpenFormEventArgs preOpenFormEventArgs = new PreOpenFormEventArgs(context, openParameter);

            foreach (AbstractDynamicFormPlugIn plug in plugs)
            {
                // A plug-in exception is logged and rethrown. That ends the loop, so later
                // plug-ins get no PreOpenForm and Creator builds no view.
                try
                {
                    log.d(() => $"Call PlugIn.PreOpenForm：plugIn={plug.GetType().FullName}");

                    plug.PreOpenForm(preOpenFormEventArgs); // 触发各插件的预打开表单事件。
                }
                catch (Exception ex)
                {
                    log.e(ex);
                    throw ex;
                }
            }

            return openParameter;
        }

        /// <summary>
        /// 创建保存数据的参数。
        /// </summary>
        protected OperateOption OperateOptionCreator()
        {
            // Supplies the default option for the parameterless Draft, Save, Submit, Audit and
            // UnAudit: warnings ignored, interaction skipped and scope validation disabled. Each
            // call returns a new option object.
            log.d(() => $"Call OperateOptionCreator");

            // 操作参数。
            OperateOption option = OperateOption.Create();
            // 忽略警告。
            OperateOptionUtils.SetIgnoreWarning(option, true);
            // 强制跳过交互。
            option.SetIgnoreInteractionFlag(true);
            // 禁用可用性方案检验。
            OperateOptionUtils.SetIgnoreScopeValidateFlag(option, true);
            return option;
        }
        #endregion
        #region 数据操作
        /// <summary>
        /// <para>给指定列赋值编码。</para>
        /// <para>如果值不存在，则报错。</para>
        /// <para>如果明确需要执行某些行为，则执行。</para>
        /// </summary>
        /// <param name="field">字段标识。</param>
        /// <param name="code">值。</param>
        /// <param name="row">行数。</param>
        /// <param name="action">行为。</param>
        public void TrySetValueByCode(string field, string code, int row, OpActions action = OpActions.Null)
        {
            // Steps run in this order: look up the field metadata, enforce MustInput, set by
            // number, read the value back, then optionally run field update. Example: code X01 for
            // a reference field with no such number leaves the value null and throws "does not
            // exist". A blank code without MustInput is still written, and the read-back check is
            // skipped.
            log.d(() => $"Call TrySetValueByCode: {nameof(field)}={field}, {nameof(code)}:{code}, {nameof(row)}={row}, {nameof(action)}={action}");

            // fieldInfo is dereferenced only on the two error paths, where its Name goes into the
            // message.
            Field fieldInfo = View.BillBusinessInfo.GetField(field);

            if (string.IsNullOrWhiteSpace(code) && HasAction(action, OpActions.MustInput)) // 如果必填
            {
                var ex = new Exception(string.Format(ResManager.LoadKDString("行 {0}, [{1}]是必填项！",
                "0924f3c006f74328",
                "APP_ISVPAAC2016062210550",
                new object[0]), row, fieldInfo.Name));

                log.e(ex);
                throw ex;
            }

            Model.SetItemValueByNumber(field, code, row);

            object value = Model.GetValue(field, row);
            // The read-back detects an unknown code: a non-blank code that leaves GetValue
            // returning null is reported with its row, code and field name.
            if (!string.IsNullOrWhiteSpace(code) && value == null) // 如果设置的值无法成功，则抛异常。
            {
                var ex = new Exception(string.Format(ResManager.LoadKDString("行 {0}, 编码为 {1} 的 [{2}] 不存在！",
                "1e5bb711062149cb",
                "APP_ISVPAAC2016062210550",
                new object[0]), row, code, fieldInfo.Name));

                log.e(ex);
                throw ex;
            }

            // Field update runs only when InvokeAction is set and only after the value has passed
            // both checks, so the update service sees the value just written.
            if (HasAction(action, OpActions.InvokeAction)) // 如果要求触发赋值行为
            {
                View.InvokeFieldUpdateService(field, row);
            }
        }

        /// <summary>
        /// <para>给指定列赋予 ID。</para>
        /// <para>如果值为 null 且 0，则报错。</para>
        /// <para>如果值不存在，则报错。</para>
        /// <para>如果明确需要执行某些行为，则执行。</para>
        /// </summary>
        /// <param name="field">字段标识。</param>
        /// <param name="id">ID。</param>
        /// <param name="row">行数。</param>
        /// <param name="action">行为。</param>
        public void TrySetValueById(string field, int id, int row, OpActions action = OpActions.Null)
        {
            // Same steps as TrySetValueByCode, but the value is written by internal ID and 0
            // counts as empty. Example: id 0 with MustInput throws the required-field error; id 0
            // without MustInput is written and not checked; a nonzero id that matches nothing
            // leaves the value null and throws.
            log.d(() => $"Call TrySetValueById: {nameof(field)}={field}, {nameof(id)}:{id}, {nameof(row)}={row}, {nameof(action)}={action}");

            Field fieldInfo = View.BillBusinessInfo.GetField(field);

            if (id == 0 && HasAction(action, OpActions.MustInput)) // 如果必填
            {
                var ex = new Exception(string.Format(ResManager.LoadKDString("行 {0}, [{1}]是必填项！",
                "0924f3c006f74328",
                "APP_ISVPAAC2016062210550",
                new object[0]), row, fieldInfo.Name));

                log.e(ex);
                throw ex;
            }

            Model.SetItemValueByID(field, id, row);

            object value = Model.GetValue(field, row);
            if (id != 0 && value == null) // 如果设置的值无法成功，则抛异常。
            {
                var ex = new Exception(string.Format(ResManager.LoadKDString("行 {0}, ID为 {1} 的 [{2}] 不存在！",
                "ebe7be8f514746aa",
                "APP_ISVPAAC2016062210550",
                new object[0]), row, id, fieldInfo.Name));

                log.e(ex);
                throw ex;
            }

            if (HasAction(action, OpActions.InvokeAction)) // 如果要求触发赋值行为
            {
                View.InvokeFieldUpdateService(field, row);
            }
        }

        /// <summary>
        /// <para>给指定列赋予 ID。</para>
        /// <para>如果值为 null 且 0，则报错。</para>
        /// <para>如果值不存在，则报错。</para>
        /// <para>如果明确需要执行某些行为，则执行。</para>
        /// </summary>
        /// <param name="field">字段标识。</param>
        /// <param name="id">ID。</param>
        /// <param name="row">行数。</param>
        /// <param name="action">行为。</param>
        public void TrySetValueById(string field, string id, int row, OpActions action = OpActions.Null)
        {
            // Same as the integer overload, except that null, empty and whitespace-only strings
            // count as the empty value.
            log.d(() => $"Call TrySetValueById: {nameof(field)}={field}, {nameof(id)}:{id}, {nameof(row)}={row}, {nameof(action)}={action}");

            Field fieldInfo = View.BillBusinessInfo.GetField(field);

            if (string.IsNullOrWhiteSpace(id) && HasAction(action, OpActions.MustInput)) // 如果必填
            {
                var ex = new Exception(string.Format(ResManager.LoadKDString("行 {0}, [{1}]是必填项！",
                "0924f3c006f74328",
                "APP_ISVPAAC2016062210550",
                new object[0]), row, fieldInfo.Name));

                log.e(ex);
                throw ex;
            }

            Model.SetItemValueByID(field, id, row);

            object value = Model.GetValue(field, row);
            if (!string.IsNullOrWhiteSpace(id) && value == null) // 如果设置的值无法成功，则抛异常。
            {
                var ex = new Exception(string.Format(ResManager.LoadKDString("行 {0}, ID为 {1} 的 [{2}] 不存在！",
                "ebe7be8f514746aa",
                "APP_ISVPAAC2016062210550",
                new object[0]), row, id, fieldInfo.Name));

                log.e(ex);
                throw ex;
            }

            if (HasAction(action, OpActions.InvokeAction)) // 如果要求触发赋值行为
            {
                View.InvokeFieldUpdateService(field, row);
            }
        }

        /// <summary>
        /// <para>给指定列赋予普通的 值。</para>
        /// <para>如果必填，则给默认值。</para>
        /// <para>如果明确需要执行某些行为，则执行。</para>
        /// </summary>
        /// <param name="field">字段标识。</param>
        /// <param name="value">值。</param>
        /// <param name="row">行数。</param>
        /// <param name="action">行为。</param>
        public void TrySetValueByValue(string field, int value, int row, OpActions action = OpActions.Null)
        {
            // Writes through SetItemValueByID like the ID overloads but never reads the value
            // back, so a value that resolves to nothing raises no error. With MustInput a 0 throws
            // the required-field error, and no default value is put in its place.
            log.d(() => $"Call TrySetValueByValue: {nameof(field)}={field}, {nameof(value)}:{value}, {nameof(row)}={row}, {nameof(action)}={action}");

            Field fieldInfo = View.BillBusinessInfo.GetField(field);

            if (value == 0 && HasAction(action, OpActions.MustInput)) // 如果必填
            {
                var ex = new Exception(string.Format(ResManager.LoadKDString("行 {0}, [{1}]是必填项！",
                "0924f3c006f74328",
                "APP_ISVPAAC2016062210550",
                new object[0]), row, fieldInfo.Name));

                log.e(ex);
                throw ex;
            }

            Model.SetItemValueByID(field, value, row);

            if (HasAction(action, OpActions.InvokeAction)) // 如果要求触发赋值行为
            {
                View.InvokeFieldUpdateService(field, row);
            }
        }

        /// <summary>
        /// <para>给指定列赋予普通的 值。</para>
        /// <para>如果必填，则给默认值。</para>
        /// <para>如果明确需要执行某些行为，则执行。</para>
        /// </summary>
        /// <param name="field">字段标识。</param>
        /// <param name="value">值。</param>
        /// <param name="row">行数。</param>
        /// <param name="action">行为。</param>
        public void TrySetValueByValue(string field, string value, int row, OpActions action = OpActions.Null)
        {
            // Same as the integer overload, except that blank or whitespace-only strings count as
            // empty for MustInput.
            log.d(() => $"Call TrySetValueByValue: {nameof(field)}={field}, {nameof(value)}:{value}, {nameof(row)}={row}, {nameof(action)}={action}");

            Field fieldInfo = View.BillBusinessInfo.GetField(field);

            if (string.IsNullOrWhiteSpace(value) && HasAction(action, OpActions.MustInput)) // 如果必填
            {
                var ex = new Exception(string.Format(ResManager.LoadKDString("行 {0}, [{1}]是必填项！",
                "0924f3c006f74328",
                "APP_ISVPAAC2016062210550",
                new object[0]), row, fieldInfo.Name));

                log.e(ex);
                throw ex;
            }

            Model.SetItemValueByID(field, value, row);

            if (HasAction(action, OpActions.InvokeAction)) // 如果要求触发赋值行为
            {
                View.InvokeFieldUpdateService(field, row);
            }
        }

        /// <summary>
        /// <para>给指定列赋予普通的 值。</para>
        /// <para>如果必填，则给默认值。</para>
        /// <para>如果明确需要执行某些行为，则执行。</para>
        /// </summary>
        /// <param name="field">字段标识。</param>
        /// <param name="value">值。</param>
        /// <param name="row">行数。</param>
        /// <param name="action">行为。</param>
        public void TrySetValueByValue(string field, object value, int row, OpActions action = OpActions.Null)
        {
            // Only null counts as empty here; an empty string or a boxed 0 passes the MustInput
            // check and is written.
            log.d(() => $"Call TrySetValueByValue: {nameof(field)}={field}, {nameof(value)}:{value}, {nameof(row)}={row}, {nameof(action)}={action}");

            Field fieldInfo = View.BillBusinessInfo.GetField(field);

            if (value == null && HasAction(action, OpActions.MustInput)) // 如果必填
            {
                var ex = new Exception(string.Format(ResManager.LoadKDString("行 {0}, [{1}]是必填项！",
                "0924f3c006f74328",
                "APP_ISVPAAC2016062210550",
                new object[0]), row, fieldInfo.Name));

                log.e(ex);
                throw ex;
            }

            Model.SetItemValueByID(field, value, row);

            if (HasAction(action, OpActions.InvokeAction)) // 如果要求触发赋值行为
            {
                View.InvokeFieldUpdateService(field, row);
            }
        }

        /// <summary>
        /// 获取指定单元格的值
        /// </summary>
        /// <param name="field">实体字段标识。</param>
        /// <param name="row">行数。</param>
        public object TryGetValueForId(string field, int row)
        {
            // The cell is cast to DynamicObject, so plain values such as text or numbers yield
            // null, as does an empty reference field. For a reference, its "Id" property is
            // returned, which may be null if the referenced object has no such value.
            log.d(() => $"Call TryGetValueForId: {nameof(field)}={field}, {nameof(row)}={row}");

            Field fieldInfo = View.BillBusinessInfo.GetField(field);
            var value = Model.GetValue(fieldInfo, row) as DynamicObject;

            /**
             * 动态属性，等于 null 运行不会出现问题。
             */
            object id = null;
            if (value != null)
            {
                // 表头没有赋值。
                // 先使用 Id，如果找不到，可以再改。
                id = value["Id"];
            }

            log.d(() => $"TryGetValueForId Result: {nameof(field)}={field}, {nameof(row)}={row}, value={id}");

            return id;
        }

        public string TryGetValueForCode(string field, int row)
        {
            // Returns "" rather than null when the cell is empty or not a DynamicObject, or when
            // the field is neither base data nor a related flex group. For base data the lookup
            // form comes from LookUpObject.FormId; for a related flex group the
            // RelatedBDFlexItemLinkField string is used as the form ID. The referenced form's
            // cached metadata supplies its bill-number field, whose property is read from the
            // referenced object.
            log.d(() => $"Call TryGetValueForCode: {nameof(field)}={field}, {nameof(row)}={row}");

            Field fieldInfo = View.BillBusinessInfo.GetField(field);
            var value = Model.GetValue(fieldInfo, row) as DynamicObject;

            /**
             * 动态属性，等于 null 运行不会出现问题。
             */
            string code = "";
            if (value != null)
            {
                string formId = string.Empty;
                // 情景1
                if (fieldInfo is BaseDataField)
                {
                    // 内部基础资料。
                    formId = (fieldInfo as BaseDataField).LookUpObject.FormId;
                }
                else if (fieldInfo is RelatedFlexGroupField)
                {
                    // 辅助资料可以不设置。
                    formId = (fieldInfo as RelatedFlexGroupField).RelatedBDFlexItemLinkField;
                }

                // 有些是扩展类型，有些关联辅助资料可以不设置。
                if (!string.IsNullOrWhiteSpace(formId))
                {
                    var displayField = Kingdee.BOS.ServiceHelper.FormMetaDataCache.GetCachedFormMetaData(Context, formId).BusinessInfo.GetBillNoField();
                    // When the referenced form has no bill-number field, code stays "".
                    if (displayField != null)
                    {
                        code = value[displayField.PropertyName].Cast<string>();
                    }
                }
            }

            log.d(() => $"TryGetValueForCode Result: {nameof(field)}={field}, {nameof(row)}={row}, value={code}");

            return code;
        }

        /// <summary>
        /// 获取指定单元格的原始值。
        /// </summary>
        /// <param name="field"></param>
        /// <param name="row"></param>
        public object TryGetValueForValue(string field, int row)
        {
            // Returns the raw cell without a field lookup. For a reference field that is the whole
            // DynamicObject, not an ID or a code.
            log.d(() => $"Call TryGetValueForValue: {nameof(field)}={field}, {nameof(row)}={row}");

            // 不用获取字段信息，上层已经进行处理。
            object value = Model.GetValue(field, row);

            /**
             * 动态属性，等于 null 运行不会出现问题。
             */
            log.d(() => $"TryGetValueForValue Result: {nameof(field)}={field}, {nameof(row)}={row}, value={value}");

            return value;
        }

        public T TryGetValueForValue<T>(string field, int row)
        {
            // Same raw read as the non-generic overload, converted to T by the Convert<T>
            // extension on the returned object.
            log.d(() => $"Call TryGetValueForValue<{typeof(T).Name}>: {nameof(field)}={field}, {nameof(row)}={row}");

            // 不用获取字段信息，上层已经进行处理。
            T value = Model.GetValue(field, row).Convert<T>();

            /**
             * 动态属性，等于 null 运行不会出现问题。
             */
            log.d(() => $"TryGetValueForValue<{typeof(T).Name}> Result: {nameof(field)}={field}, {nameof(row)}={row}, value={value}");

            return value;
        }
        #endregion
        #region 单据体操作
        /// <summary>
        /// 获取数据集合
        /// </summary>
        /// <param name="entity">分录编码</param>
        /// <returns></returns>
        public DynamicObjectCollection TryGetEntityValue(string entity)
        {
            // The entry key is resolved to entity metadata, and the model's row collection for
            // that entry is returned.
            log.d(() => $"Call TryGetEntityValue: entity={entity}");

            var info = Model.BusinessInfo.GetEntity(entity);
            return Model.GetEntityDataObject(info);
        }

        public DynamicObjectCollection TryGetSubEntityValue(string parentEntity, string subEntity, int parentRow)
        {
            // Takes the row at index parentRow from the parent entry's collection, then reads the
            // sub-entry collection stored on that row through the sub-entity's dynamic property.
            // The cast yields null if that property does not hold a DynamicObjectCollection.
            log.d(() => $"Call TryGetSubEntityValue: {nameof(parentEntity)}={parentEntity}, {nameof(subEntity)}={subEntity}, {nameof(parentRow)}={parentRow}");

            DynamicObject parent = TryGetEntityValue(parentEntity)[parentRow];
            return Model.BusinessInfo.GetEntity(subEntity).DynamicProperty.GetValue(parent) as DynamicObjectCollection;
        }

        /// <summary>
        /// 添加新行
        /// </summary>
        /// <param name="entity">分录编码</param>
        /// <exception cref="Exception"></exception>
        /// <returns></returns>
        public int TryCreateNewEntryRow(string entity)
        {
            // Appends at the end: the current row count is both the insert index and the return
            // value. Example: with rows 0 to 2 present, the new row is index 3, and that index is
            // what the TrySetValue methods expect for filling it.
            log.d(() => $"Call TryCreateNewEntryRow: entity={entity}");

            var info = Model.BusinessInfo.GetEntity(entity);
            int row = Model.GetEntryRowCount(entity);
            Model.CreateNewEntryRow(info, row);
            return row;
        }

        /// <summary>
        /// 创建新的子分录行。
        /// </summary>
        /// <param name="parentEntity"></param>
        /// <param name="subEntity"></param>
        /// <param name="parentRow"></param>
        /// <returns></returns>
        public int TryCreateNewSubEntryRow(string parentEntity, string subEntity, int parentRow)
        {
            // Same append rule for a sub-entry under the parent row parentRow: the parent's
            // current sub-row count is both the insert index and the return value. subEntity must
            // resolve to a SubEntryEntity, since the result of the as-cast is dereferenced.
            log.d(() => $"Call TryCreateNewSubEntryRow: {nameof(parentEntity)}={parentEntity}, {nameof(subEntity)}={subEntity}, {nameof(parentRow)}={parentRow}");

            Entity entryInfo = Model.BusinessInfo.GetEntity(parentEntity);
            var subEntryInfo = Model.BusinessInfo.GetEntity(subEntity) as SubEntryEntity;

            var parent = Model.GetEntityDataObject(entryInfo, parentRow);
            var count = (subEntryInfo.DynamicProperty.GetValue(parent) as DynamicObjectCollection).Count;

            Model.CreateNewEntryRow(parent, subEntryInfo, count);
            return count;
        }
        #endregion

        #region 类内辅助方法
        /// <summary>
        /// 是否存在行为 ck
        /// </summary>
        private bool HasAction(OpActions action, OpActions ck)
        {
            // True only when every bit of ck is set in action, so OpActions values can be
            // combined. Example: action = MustInput | InvokeAction satisfies both the MustInput
            // and the InvokeAction checks.
            return (action & ck) == ck;
        }
        #endregion
        #region 实用方法
        /// <summary>
        /// 根据编号或者ID、显示描述获取表数据包DynamicObject
        /// </summary>
        /// <param name="field">字段</param>
        /// <param name="id">ID、编号、描述</param>
        public DynamicObject GetDynamicValueById(string field, object id)
        {
            // Loads the full referenced record by primary key using the field's reference object
            // type. Fields that are neither base data nor related flex groups give null, and a key
            // that loads nothing also gives null.
            log.d(() => $"Call GetDynamicValueById: {nameof(field)}={field}, {nameof(id)}={id}");

            Field fieldInfo = View.BillBusinessInfo.GetField(field);

            DynamicObject objValue = null;
            if (fieldInfo is BaseDataField)
            {
                objValue = BusinessDataServiceHelper.Load(Context, new object[] { id }, (fieldInfo as BaseDataField).RefFormDynamicObjectType).FirstOrDefault() as DynamicObject;
            }
            else if (fieldInfo is RelatedFlexGroupField)
            {
                objValue = BusinessDataServiceHelper.Load(Context, new object[] { id }, (fieldInfo as RelatedFlexGroupField).RefFormDynamicObjectType).FirstOrDefault() as DynamicObject;
            }

            return objValue;
        }

        /// <summary>
        /// 根据编码获取表数据包DynamicObject
        /// </summary>
        /// <param name="field">字段</param>
        /// <param name="code">编码</param>
        public DynamicObject GetDynamicValueByCode(string field, string code)
        {
            // Works in two steps: query the referenced form for the primary key of the record
            // whose bill-number field equals code, then load that record in full. For base data,
            // the organization held in the field named by OrgFieldKey narrows the match when the
            // referenced form has a main-organization field. A blank code, another field type or
            // no match gives null.
            log.d(() => $"Call GetDynamicValueByCode: field={field}, code={code}");

            Field fieldInfo = View.BillBusinessInfo.GetField(field);

            DynamicObject objValue = null;
            long useOrgId = 0;
            if (!string.IsNullOrWhiteSpace(code))
            {
                string formId = string.Empty;
                DynamicObjectType refFormDynamicObjectType = null;
                if (fieldInfo is BaseDataField)
                {
                    formId = (fieldInfo as BaseDataField).LookUpObject.FormId; //基础数据
                    refFormDynamicObjectType = (fieldInfo as BaseDataField).RefFormDynamicObjectType;

                    var orgFieldKey = (fieldInfo as BaseDataField).OrgFieldKey;
                    // 因为存在平台没有主组织必须得值，可以那个设置
                    if (!string.IsNullOrWhiteSpace(orgFieldKey))
                    {
                        // Read with no row argument. When no organization is found, useOrgId stays
                        // 0 and the query is not limited to an organization.
                        var useOrgObj = Model.GetValue(orgFieldKey) as DynamicObject;
                        if (useOrgObj != null)
                        {
                            useOrgId = KUtil.Get<long>(useOrgObj, "Id");
                        }
                    }
                }
                else if (fieldInfo is RelatedFlexGroupField)
                {
                    formId = (fieldInfo as RelatedFlexGroupField).RelatedBDFlexItemLinkField; //辅助资料
                    refFormDynamicObjectType = (fieldInfo as RelatedFlexGroupField).RefFormDynamicObjectType;
                }

                if (!string.IsNullOrWhiteSpace(formId))
                {
                    var mo = FormMetaDataCache.GetCachedFormMetaData(Context, formId);
                    string mainOrgFilter = "";
                    string pkKey = mo.BusinessInfo.GetForm().PkFieldName; // 表单ID字段，一般不改
                    // Filter example: with main-organization field F1, organization 100,
                    // bill-number field F2 and code A'01, the filter is F1 = 100 AND F2 = 'A''01'.
                    // Without an organization it is just F2 = 'A''01'. Doubling the single quote
                    // keeps the code inside the string literal.
                    if (mo.BusinessInfo.MainOrgField != null && useOrgId > 0)
                    {
                        mainOrgFilter = string.Format("{0} = {1} AND {2} = '{3}'",
                            mo.BusinessInfo.MainOrgField.FieldName,
                            useOrgId,
                            mo.BusinessInfo.GetBillNoField().FieldName,
                            code.Replace("'", "''"));
                    }
                    else
                    {
                        mainOrgFilter = string.Format("{0} = '{1}'",
                            mo.BusinessInfo.GetBillNoField().FieldName,
                            code.Replace("'", "''")); // 避免插入 ' 之后sql语句无效产生异常
                    }
                    QueryBuilderParemeter queryParam = new QueryBuilderParemeter();
                    queryParam.FormId = formId;
                    queryParam.FilterClauseWihtKey = mainOrgFilter;
                    queryParam.SelectItems = SelectorItemInfo.CreateItems(pkKey);
                    DynamicObjectCollection infoValues = QueryServiceHelper.GetDynamicObjectCollection(Context, queryParam, null);
                    // If several records share the number, only the first row returned by the
                    // query is used.
                    if (infoValues != null && infoValues.Count > 0)
                    {
                        // 取得了ID，通过ID获取完整数据资料
                        object pkId = infoValues[0][pkKey];
                        objValue = BusinessDataServiceHelper.Load(Context, new object[] { pkId }, refFormDynamicObjectType).FirstOrDefault() as DynamicObject;
                    }
                }
            }

            return objValue;
        }

        /// <summary>
        /// 暂存单据（暂存方法不检测选中分录）
        /// 操作参数默认使用：
        /// option.SetIgnoreWarning(true); // 忽略警告。
        /// option.SetIgnoreInteractionFlag(true); // 强制跳过交互。
        /// option.SetIgnoreScopeValidateFlag(true); // 禁用可用性方案检验
        /// </summary>
        /// <param name="option">操作参数。</param>
        public IOperationResult Draft(OperateOption option)
        {
            // Hands the model's current data package to BusinessDataServiceHelper.Draft, using the
            // view's context and business info. The result is passed to KUtil.dw with the logger
            // and the operation name, then returned unchanged.
            log.d(() => $"Call Draft: [OperateOption]option");

            var opr = BusinessDataServiceHelper.Draft(this.View.Context, this.View.BusinessInfo, this.View.Model.DataObject, option);
            KUtil.dw(log, "Draft", opr);
            return opr;
        }

        /// <summary>
        /// 暂存单据（暂存方法不检测选中分录）
        /// </summary>
        public IOperationResult Draft()
        {
            // Uses OperateOptionCreator's defaults: warnings ignored, no interaction, no scope
            // validation.
            OperateOption option = OperateOptionCreator();
            return this.Draft(option);
        }

        /// <summary>
        /// 保存存储包中的数据。
        /// </summary>
        /// <param name="option">操作参数。</param>
        public IOperationResult Save(OperateOption option)
        {
            // Before saving, each bill plug-in found in the open parameter's "PlugIns" entry
            // receives BeforeSave with the current data package. Plug-ins that are not
            // AbstractBillPlugIn are skipped, and a null list skips the step. A plug-in exception
            // is logged and rethrown, and no save happens.
            log.d(() => $"Call Save: [OperateOption]option");

            /**
             * 动态属性，等于 null 运行不会出现问题。
             */
            var plugs = View.OpenParameter.GetBillOptionParameter("PlugIns") as List<AbstractDynamicFormPlugIn>;
            if (plugs != null)
            {
                foreach (AbstractDynamicFormPlugIn plugIn in plugs)
                {
                    log.d(() => $"Call PlugIn.BeforeSave：plugIn={plugIn.GetType().FullName}");

                    if (plugIn is AbstractBillPlugIn)
                    {
                        try
                        {
                            (plugIn as AbstractBillPlugIn).BeforeSave(new BeforeSaveEventArgs(new DynamicObject[]
                            {
                                Model.DataObject
                            })); // 触发各插件的保存前事件。
                        }
                        catch (Exception ex)
                        {
                            log.e(ex);
                            throw ex;
                        }
                    }
                }
            }

            // The save runs after every BeforeSave handler, and those handlers were given
            // Model.DataObject itself. Any change they make to that object is part of what is
            // saved.
            var opr = BusinessDataServiceHelper.Save(this.View.Context, this.View.BusinessInfo, this.View.Model.DataObject, option);
            KUtil.dw(log, "Save", opr);
            return opr;
        }

        /// <summary>
        /// 保存存储包中的数据。
        /// </summary>
        public IOperationResult Save()
        {
            // Uses OperateOptionCreator's defaults.
            OperateOption option = OperateOptionCreator();
            return this.Save(option);
        }

        /// <summary>
        /// 提交单据
        /// </summary>
        /// <param name="option">操作参数。</param>
        public IOperationResult Submit(OperateOption option)
        {
            log.d(() => $"Call Submit: [OperateOption]option");

            // Submits by primary key, taken from the data package's "Id" property, with the
            // operation number "Submit". The package must therefore carry the key of a stored
            // bill.
            var opr = BusinessDataServiceHelper.Submit(this.View.Context, this.View.BusinessInfo, new object[] { this.View.Model.DataObject["Id"] }, "Submit", option);
            KUtil.dw(log, "Submit", opr);
            return opr;
        }

        /// <summary>
        /// 提交单据
        /// </summary>
        public IOperationResult Submit()
        {
            // Uses OperateOptionCreator's defaults.
            OperateOption option = OperateOptionCreator();
            return this.Submit(option);
        }

        /// <summary>
        /// 审核单据
        /// </summary>
        /// <param name="option">操作参数。</param>
        public IOperationResult Audit(OperateOption option)
        {
            log.d(() => $"Call Audit: [OperateOption]option");

            // Same pattern as Submit: only the package's "Id" is sent to the audit operation.
            var opr = BusinessDataServiceHelper.Audit(this.View.Context, this.View.BusinessInfo, new object[] { this.View.Model.DataObject["Id"] }, option);
            KUtil.dw(log, "Audit", opr);
            return opr;
        }

        /// <summary>
        /// 审核单据
        /// </summary>
        public IOperationResult Audit()
        {
            // Uses OperateOptionCreator's defaults.
            OperateOption option = OperateOptionCreator();
            return this.Audit(option);
        }

        /// <summary>
        /// 反审核指定单据。
        /// </summary>
        /// <param name="option">操作参数。</param>
        public IOperationResult UnAudit(OperateOption option)
        {
            log.d(() => $"Call UnAudit: [OperateOption]option");

            // Same pattern as Audit: the package's "Id" identifies the bill to unaudit.
            var opr = BusinessDataServiceHelper.UnAudit(this.View.Context, this.View.BusinessInfo, new object[] { this.View.Model.DataObject["Id"] }, option);
            KUtil.dw(log, "UnAudit", opr);
            return opr;
        }

        /// <summary>
        /// 反审核指定单据。
        /// </summary>
        public IOperationResult UnAudit()
        {
            // Uses OperateOptionCreator's defaults.
            OperateOption option = OperateOptionCreator();
            return this.UnAudit(option);
        }

        /// <summary>
        /// 组合：保存、提交、审核
        /// </summary>
        /// <param name="option">操作参数。</param>
        public IOperationResult SaveSubmitAudit(OperateOption option)
        {
            // Stops at the first failing step and returns that step's result; when all three
            // succeed, the audit result is returned. One option object is shared by all three
            // steps, and Submit and Audit read their key from the same package that Save used.
            IOperationResult opr = this.Save(option);

            if (opr.IsSuccess)
            {
                opr = this.Submit(option);

                if (opr.IsSuccess)
                {
                    opr = this.Audit(option);
                }
            }

            return opr;
        }

        /// <summary>
        /// 组合：保存、提交、审核
        /// </summary>
        public IOperationResult SaveSubmitAudit()
        {
            // Unlike the overload above, each step builds its own fresh default option through the
            // parameterless methods.
            IOperationResult opr = this.Save();

            if (opr.IsSuccess)
            {
                opr = this.Submit();

                if (opr.IsSuccess)
                {
                    opr = this.Audit();
                }
            }

            return opr;
        }
        #endregion
        #region Dispose 方法
        /// <summary>
        /// 执行与释放或重置非托管资源相关的应用程序定义的任务。
        /// </summary>
        public void Dispose()
        {
            // Closes the view and then disposes the model; both are skipped when Creator never
            // ran. Any exception is written through the platform Logger and swallowed, so Dispose
            // does not throw.
            log.d(() => "Call Dispose");
            try
            {
                // 关闭对话框。
                View?.Close();

                // 释放承载的数据资源。
                Model?.Dispose();
            }
            // 防止程序运行的时候出现无法释放问题导致其他问题。
            catch (Exception ex)
            {
                Logger.Error("BarCode", "MetadataStoreAccessor Dispose Error.", ex);
            }
        }
        #endregion

        #region 静态方法
        /// <summary>
        /// 根据编号或者ID、显示描述获取表数据包DynamicObject
        /// </summary>
        /// <param name="context">上下文参数</param>
        /// <param name="formId">窗体标识</param>
        /// <param name="id">ID、编号、描述</param>
        public static DynamicObject GetDynamicValueById(Context context, string formId, object id)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));

            // Unlike the instance version, the object type comes from the form's full metadata,
            // fetched through MetaDataServiceHelper rather than the cache. A key that loads
            // nothing gives null.
            logc.d(() => $"Call GetDynamicValueById: [Context]{nameof(context)}, {nameof(formId)}={formId}, {nameof(id)}={id}");

            DynamicObject objValue = null;
            if (!string.IsNullOrWhiteSpace(formId))
            {
                FormMetadata mo = MetaDataServiceHelper.GetFormMetaData(context, formId);
                objValue = BusinessDataServiceHelper.Load(context, new object[] { id }, mo.BusinessInfo.GetDynamicObjectType()).FirstOrDefault() as DynamicObject;
            }

            return objValue;
        }

        /// <summary>
        /// 根据编码获取表数据包DynamicObject
        /// </summary>
        /// <param name="context">上下文参数</param>
        /// <param name="formId">窗体标识</param>
        /// <param name="code">编码</param>
        /// <param name="useOrgId">使用组织</param>
        public static DynamicObject GetDynamicValueByCode(Context context, string formId, string code, long useOrgId = 0)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));

            // Same two-step query-then-load as the instance method, but the caller names the form
            // and useOrgId directly. The organization filter applies only when useOrgId > 0 and
            // the form has a main-organization field, and a blank code returns null without any
            // query.
            logc.d(() => $"Call GetDynamicValueByCode: [Context]{nameof(context)}, {nameof(formId)}={formId}, {nameof(code)}={code}, {nameof(useOrgId)}={useOrgId}");

            DynamicObject objValue = null;
            if (!string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(formId))
            {
                FormMetadata mo = FormMetaDataCache.GetCachedFormMetaData(context, formId);
                string mainOrgFilter = "";
                string pkKey = mo.BusinessInfo.GetForm().PkFieldName; // 表单ID字段，一般不改
                if (mo.BusinessInfo.MainOrgField != null && useOrgId > 0)
                {
                    mainOrgFilter = string.Format("{0} = {1} AND {2} = '{3}'",
                        mo.BusinessInfo.MainOrgField.FieldName,
                        useOrgId,
                        mo.BusinessInfo.GetBillNoField().FieldName,
                        code.Replace("'", "''"));
                }
                else
                {
                    mainOrgFilter = string.Format("{0} = '{1}'",
                        mo.BusinessInfo.GetBillNoField().FieldName,
                        code.Replace("'", "''")); // 避免插入 ' 之后sql语句无效产生异常
                }
                QueryBuilderParemeter queryParam = new QueryBuilderParemeter();
                queryParam.FormId = formId;
                queryParam.FilterClauseWihtKey = mainOrgFilter;
                queryParam.SelectItems = SelectorItemInfo.CreateItems(pkKey);
                // The query selects only the primary-key column; the full record is loaded
                // afterwards with the form's own object type.
                DynamicObjectCollection infoValues = QueryServiceHelper.GetDynamicObjectCollection(context, queryParam, null);
                if (infoValues != null && infoValues.Count > 0)
                {
                    // 取得了ID，通过ID获取完整数据资料
                    object pkId = infoValues[0][pkKey];
                    objValue = BusinessDataServiceHelper.Load(context, new object[] { pkId }, mo.BusinessInfo.GetDynamicObjectType()).FirstOrDefault() as DynamicObject;
                }
            }

            return objValue;
        }

        /// <summary>
        /// 获取表单ID
        /// </summary>
        /// <param name="context">上下文参数</param>
        /// <param name="formId">窗体标识</param>
        /// <param name="code">编码</param>
        /// <param name="useOrgId">使用组织</param>
        public static object GetIdByCode(Context context, string formId, string code, long useOrgId = 0)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));

            // Runs only the first step of GetDynamicValueByCode and returns the raw primary-key
            // value of the first match, or null. code must be non-null, since Replace is called on
            // it with no blank check.
            FormMetadata mo = FormMetaDataCache.GetCachedFormMetaData(context, formId);
            string mainOrgFilter = "";
            string pkKey = mo.BusinessInfo.GetForm().PkFieldName; // 表单ID字段，一般不改
            if (mo.BusinessInfo.MainOrgField != null && useOrgId > 0)
            {
                mainOrgFilter = string.Format("{0} = {1} AND {2} = '{3}'",
                    mo.BusinessInfo.MainOrgField.FieldName,
                    useOrgId,
                    mo.BusinessInfo.GetBillNoField().FieldName,
                    code.Replace("'", "''"));
            }
            else
            {
                mainOrgFilter = string.Format("{0} = '{1}'",
                    mo.BusinessInfo.GetBillNoField().FieldName,
                    code.Replace("'", "''")); // 避免插入 ' 之后sql语句无效产生异常
            }
            QueryBuilderParemeter queryParam = new QueryBuilderParemeter();
            queryParam.FormId = formId;
            queryParam.FilterClauseWihtKey = mainOrgFilter;
            queryParam.SelectItems = SelectorItemInfo.CreateItems(pkKey);
            // The order of the returned rows decides which key is returned when several records
            // share the number.
            DynamicObjectCollection infoValues = QueryServiceHelper.GetDynamicObjectCollection(context, queryParam, null);
            if (infoValues != null && infoValues.Count > 0)
            {
                // 取得了ID
                return infoValues[0][pkKey];
            }
            return null;
        }

        /// <summary>
        /// 根据主键获取对应的编码
        /// </summary>
        /// <param name="context">上下文参数</param>
        /// <param name="formId">窗体标识</param>
        /// <param name="id">主键</param>
        public static object GetCodeById(Context context, string formId, object id)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));

            // Reverse lookup: the primary-key column is filtered by the quoted text of id, and the
            // bill-number value of the first row is returned, or null. id must be non-null because
            // ToString is called on it. Example: id 100045 builds the filter PK = '100045', with
            // PK standing for the form's key column.
            if (!string.IsNullOrWhiteSpace(formId))
            {
                FormMetadata mo = FormMetaDataCache.GetCachedFormMetaData(context, formId);
                string keyField = mo.BusinessInfo.GetBillNoField().FieldName;
                string filter = string.Format("{0} = '{1}'",
                        mo.BusinessInfo.GetForm().PkFieldName,
                        id.ToString().Replace("'", "''"));
                QueryBuilderParemeter queryParam = new QueryBuilderParemeter();
                queryParam.FormId = formId;
                queryParam.FilterClauseWihtKey = filter;
                queryParam.SelectItems = SelectorItemInfo.CreateItems(keyField);
                DynamicObjectCollection infoValues = QueryServiceHelper.GetDynamicObjectCollection(context, queryParam, null);
                if (infoValues != null && infoValues.Count > 0)
                {
                    // 取得了编码
                    return infoValues[0][keyField];
                }
            }
            return null;
        }

        /// <summary>
        /// 暂存单据（暂存方法不检测选中分录）
        /// </summary>
        /// <param name="context">上下文参数</param>
        /// <param name="formId">窗体标识</param>
        /// <param name="data">数据包</param>
        /// <param name="option">操作参数。</param>
        public static IOperationResult Draft(Context context, string formId, DynamicObject data, OperateOption option = null)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));
            Assert.ArgumentNotNull(data, nameof(data));

            logc.d(() => $"Call Draft: [Context]context, {nameof(formId)}={formId}, [DynamicObject]data, [OperateOption]option");

            // When option is null, a default equal to OperateOptionCreator's is built here; a
            // caller-supplied option is used as given.
            if (option == null)
            {
                option = OperateOption.Create();
                OperateOptionUtils.SetIgnoreWarning(option, true); // 忽略警告。
                option.SetIgnoreInteractionFlag(true); // 强制跳过交互。
                OperateOptionUtils.SetIgnoreScopeValidateFlag(option, true); // 禁用可用性方案检验
            }

            // Business info comes from the form metadata cache. No view is opened, so no plug-in
            // BeforeSave is raised here.
            FormMetadata mo = FormMetaDataCache.GetCachedFormMetaData(context, formId);

            var opr = BusinessDataServiceHelper.Draft(context, mo.BusinessInfo, data, option);
            KUtil.dw(logc, "Draft", opr);
            return opr;
        }

        /// <summary>
        /// 批量暂存单据（暂存方法不检测选中分录）
        /// </summary>
        /// <param name="context">上下文参数</param>
        /// <param name="formId">表单ID</param>
        /// <param name="data">批量数据包</param>
        /// <param name="option">操作参数。</param>
        public static IOperationResult Draft(Context context, string formId, DynamicObject[] data, OperateOption option = null)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));
            Assert.ArgumentNotNull(data, nameof(data));
            // The array must not be empty. All packages go to the platform in one call, and one
            // combined result comes back.
            Assert.ArgumentNotZero(data.Length, "data.Length");

            logc.d(() => $"Call Draft: [Context]context, {nameof(formId)}={formId}, [DynamicObject[]]data, [OperateOption]option");

            if (option == null)
            {
                option = OperateOption.Create();
                OperateOptionUtils.SetIgnoreWarning(option, true); // 忽略警告。
                option.SetIgnoreInteractionFlag(true); // 强制跳过交互。
                OperateOptionUtils.SetIgnoreScopeValidateFlag(option, true); // 禁用可用性方案检验
            }

            FormMetadata mo = FormMetaDataCache.GetCachedFormMetaData(context, formId);

            // One Draft call covers the whole array, and the combined result is logged and
            // returned.
            var opr = BusinessDataServiceHelper.Draft(context, mo.BusinessInfo, data, option);
            KUtil.dw(logc, "Draft", opr);
            return opr;
        }

        /// <summary>
        /// 保存存储包中的数据。
        /// </summary>
        /// <param name="context">上下文参数</param>
        /// <param name="formId">窗体标识</param>
        /// <param name="data">数据包</param>
        /// <param name="option">操作参数。</param>
        public static IOperationResult Save(Context context, string formId, DynamicObject data, OperateOption option = null)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));
            // Unlike the instance Save, no BeforeSave plug-in event is raised before this call.
            Assert.ArgumentNotNull(data, nameof(data));

            logc.d(() => $"Call Save: [Context]context, {nameof(formId)}={formId}, [DynamicObject]data, [OperateOption]option");

            if (option == null)
            {
                option = OperateOption.Create();
                OperateOptionUtils.SetIgnoreWarning(option, true); // 忽略警告。
                option.SetIgnoreInteractionFlag(true); // 强制跳过交互。
                OperateOptionUtils.SetIgnoreScopeValidateFlag(option, true); // 禁用可用性方案检验
            }

            FormMetadata mo = FormMetaDataCache.GetCachedFormMetaData(context, formId);

            var opr = BusinessDataServiceHelper.Save(context, mo.BusinessInfo, data, option);
            KUtil.dw(logc, "Save", opr);
            return opr;
        }

        /// <summary>
        /// 保存存储包中的数据。
        /// </summary>
        /// <param name="context">上下文参数</param>
        /// <param name="formId">窗体标识</param>
        /// <param name="data">批量数据包</param>
        /// <param name="option">操作参数。</param>
        public static IOperationResult Save(Context context, string formId, DynamicObject[] data, OperateOption option = null)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));
            Assert.ArgumentNotNull(data, nameof(data));
            // The array must not be empty; the packages are saved in one call, and one combined
            // result comes back.
            Assert.ArgumentNotZero(data.Length, "data.Length");

            logc.d(() => $"Call Save: [Context]context, {nameof(formId)}={formId}, [DynamicObject[]]data, [OperateOption]option");

            if (option == null)
            {
                option = OperateOption.Create();
                OperateOptionUtils.SetIgnoreWarning(option, true); // 忽略警告。
                option.SetIgnoreInteractionFlag(true); // 强制跳过交互。
                OperateOptionUtils.SetIgnoreScopeValidateFlag(option, true); // 禁用可用性方案检验
            }

            FormMetadata mo = FormMetaDataCache.GetCachedFormMetaData(context, formId);

            var opr = BusinessDataServiceHelper.Save(context, mo.BusinessInfo, data, option);
            KUtil.dw(logc, "Save", opr);
            return opr;
        }

        /// <summary>
        /// 提交单据
        /// </summary>
        /// <param name="context">上下文参数</param>
        /// <param name="formId">窗体标识</param>
        /// <param name="pkId">主键</param>
        /// <param name="option">操作参数。</param>
        public static IOperationResult Submit(Context context, string formId, object pkId, OperateOption option = null)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));
            // The single key is wrapped in a one-element array and sent with the operation number
            // "Submit".
            Assert.ArgumentNotNull(pkId, nameof(pkId));

            logc.d(() => $"Call Submit: [Context]{nameof(context)}, {nameof(formId)}={formId}, {nameof(pkId)}={pkId}, [OperateOption]{nameof(option)}");

            if (option == null)
            {
                option = OperateOption.Create();
                OperateOptionUtils.SetIgnoreWarning(option, true); // 忽略警告。
                option.SetIgnoreInteractionFlag(true); // 强制跳过交互。
                OperateOptionUtils.SetIgnoreScopeValidateFlag(option, true); // 禁用可用性方案检验
            }

            FormMetadata mo = FormMetaDataCache.GetCachedFormMetaData(context, formId);

            var opr = BusinessDataServiceHelper.Submit(context, mo.BusinessInfo, new object[] { pkId }, "Submit", option);
            KUtil.dw(logc, "Submit", opr);
            return opr;
        }

        /// <summary>
        /// 批量提交单据
        /// </summary>
        /// <param name="context">上下文参数</param>
        /// <param name="formId">窗体标识</param>
        /// <param name="pkId">批量主键</param>
        /// <param name="option">操作参数。</param>
        public static IOperationResult Submit(Context context, string formId, object[] pkId, OperateOption option = null)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));
            Assert.ArgumentNotNull(pkId, nameof(pkId));
            // The key array must not be empty; all keys are submitted in one call.
            Assert.ArgumentNotZero(pkId.Length, "pkId.Length");

            logc.d(() => $"Call Submit: [Context]context, {nameof(formId)}={formId}, {nameof(pkId)}={string.Join(",", pkId)}, [OperateOption]option");

            if (option == null)
            {
                option = OperateOption.Create();
                OperateOptionUtils.SetIgnoreWarning(option, true); // 忽略警告。
                option.SetIgnoreInteractionFlag(true); // 强制跳过交互。
                OperateOptionUtils.SetIgnoreScopeValidateFlag(option, true); // 禁用可用性方案检验
            }

            FormMetadata mo = FormMetaDataCache.GetCachedFormMetaData(context, formId);

            var opr = BusinessDataServiceHelper.Submit(context, mo.BusinessInfo, pkId, "Submit", option);
            KUtil.dw(logc, "Submit", opr);
            return opr;
        }

        /// <summary>
        /// 审核单据
        /// </summary>
        /// <param name="context">上下文参数</param>
        /// <param name="formId">窗体标识</param>
        /// <param name="pkId">主键</param>
        /// <param name="option">操作参数。</param>
        public static IOperationResult Audit(Context context, string formId, object pkId, OperateOption option = null)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));
            // The single key is wrapped in a one-element array for the audit call.
            Assert.ArgumentNotNull(pkId, nameof(pkId));

            logc.d(() => $"Call Audit: [Context]{nameof(context)}, {nameof(formId)}={formId}, {nameof(pkId)}={pkId}, [OperateOption]{nameof(option)}");

            if (option == null)
            {
                option = OperateOption.Create();
                OperateOptionUtils.SetIgnoreWarning(option, true); // 忽略警告。
                option.SetIgnoreInteractionFlag(true); // 强制跳过交互。
                OperateOptionUtils.SetIgnoreScopeValidateFlag(option, true); // 禁用可用性方案检验
            }

            FormMetadata mo = FormMetaDataCache.GetCachedFormMetaData(context, formId);

            var opr = BusinessDataServiceHelper.Audit(context, mo.BusinessInfo, new object[] { pkId }, option);
            KUtil.dw(logc, "Audit", opr);
            return opr;
        }

        /// <summary>
        /// 批量审核单据
        /// </summary>
        /// <param name="context">上下文参数</param>
        /// <param name="formId">窗体标识</param>
        /// <param name="pkId">批量主键</param>
        /// <param name="option">操作参数。</param>
        public static IOperationResult Audit(Context context, string formId, object[] pkId, OperateOption option = null)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));
            Assert.ArgumentNotNull(pkId, nameof(pkId));
            // The key array must not be empty; all keys are audited in one call.
            Assert.ArgumentNotZero(pkId.Length, "pkId.Length");

            logc.d(() => $"Call Audit: [Context]context, {nameof(formId)}={formId}, {nameof(pkId)}={string.Join(",", pkId)}, [OperateOption]option");

            if (option == null)
            {
                option = OperateOption.Create();
                OperateOptionUtils.SetIgnoreWarning(option, true); // 忽略警告。
                option.SetIgnoreInteractionFlag(true); // 强制跳过交互。
                OperateOptionUtils.SetIgnoreScopeValidateFlag(option, true); // 禁用可用性方案检验
            }

            FormMetadata mo = FormMetaDataCache.GetCachedFormMetaData(context, formId);

            var opr = BusinessDataServiceHelper.Audit(context, mo.BusinessInfo, pkId, option);
            KUtil.dw(logc, "Audit", opr);
            return opr;
        }

        /// <summary>
        /// 反审核指定单据。
        /// </summary>
        /// <param name="context">上下文参数</param>
        /// <param name="formId">窗体标识</param>
        /// <param name="pkId">主键</param>
        /// <param name="option">操作参数。</param>
        public static IOperationResult UnAudit(Context context, string formId, object pkId, OperateOption option = null)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));
            // The single key is wrapped in a one-element array for the unaudit call.
            Assert.ArgumentNotNull(pkId, nameof(pkId));

            logc.d(() => $"Call UnAudit: [Context]{nameof(context)}, {nameof(formId)}={formId}, {nameof(pkId)}={pkId}, [OperateOption]{nameof(option)}");

            if (option == null)
            {
                option = OperateOption.Create();
                OperateOptionUtils.SetIgnoreWarning(option, true); // 忽略警告。
                option.SetIgnoreInteractionFlag(true); // 强制跳过交互。
                OperateOptionUtils.SetIgnoreScopeValidateFlag(option, true); // 禁用可用性方案检验
            }

            FormMetadata mo = FormMetaDataCache.GetCachedFormMetaData(context, formId);

            var opr = BusinessDataServiceHelper.UnAudit(context, mo.BusinessInfo, new object[] { pkId }, option);
            KUtil.dw(logc, "UnAudit", opr);
            return opr;
        }

        /// <summary>
        /// 批量反审核指定单据。
        /// </summary>
        /// <param name="context">上下文参数</param>
        /// <param name="formId">窗体标识</param>
        /// <param name="pkId">批量主键</param>
        /// <param name="option">操作参数。</param>
        public static IOperationResult UnAudit(Context context, string formId, object[] pkId, OperateOption option = null)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));
            Assert.ArgumentNotNull(pkId, nameof(pkId));
            // The key array must not be empty; all keys are unaudited in one call.
            Assert.ArgumentNotZero(pkId.Length, "pkId.Length");

            logc.d(() => $"Call UnAudit: [Context]context, {nameof(formId)}={formId}, {nameof(pkId)}={string.Join(",", pkId)}, [OperateOption]option");

            if (option == null)
            {
                option = OperateOption.Create();
                OperateOptionUtils.SetIgnoreWarning(option, true); // 忽略警告。
                option.SetIgnoreInteractionFlag(true); // 强制跳过交互。
                OperateOptionUtils.SetIgnoreScopeValidateFlag(option, true); // 禁用可用性方案检验
            }

            FormMetadata mo = FormMetaDataCache.GetCachedFormMetaData(context, formId);

            var opr = BusinessDataServiceHelper.UnAudit(context, mo.BusinessInfo, pkId, option);
            KUtil.dw(logc, "UnAudit", opr);
            return opr;
        }

        /// <summary>
        /// 组合：保存、提交、审核
        /// </summary>
        /// <param name="context">上下文参数</param>
        /// <param name="formId">窗体标识</param>
        /// <param name="data">数据包</param>
        /// <param name="option">操作参数。</param>
        public static IOperationResult SaveSubmitAudit(Context context, string formId, DynamicObject data, OperateOption option = null)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));
            Assert.ArgumentNotNull(data, nameof(data));

            logc.d(() => $"Call SaveSubmitAudit: [Context]context, {nameof(formId)}={formId}, [DynamicObject]data, [OperateOption]option");

            if (option == null)
            {
                option = OperateOption.Create();
                OperateOptionUtils.SetIgnoreWarning(option, true); // 忽略警告。
                option.SetIgnoreInteractionFlag(true); // 强制跳过交互。
                OperateOptionUtils.SetIgnoreScopeValidateFlag(option, true); // 禁用可用性方案检验
            }

            FormMetadata mo = FormMetaDataCache.GetCachedFormMetaData(context, formId);

            var opr = BusinessDataServiceHelper.Save(context, mo.BusinessInfo, data, option);
            KUtil.dw(logc, "Save", opr);
            if (opr.IsSuccess)
            {
                // Submit uses the PKValue of the first save result, and Audit uses the PKValue of
                // the first submit result. A failing step ends the chain, and its result is
                // returned.
                opr = BusinessDataServiceHelper.Submit(context, mo.BusinessInfo, new object[] { opr.OperateResult[0].PKValue }, "Submit", option);
                KUtil.dw(logc, "Submit", opr);

                if (opr.IsSuccess)
                {
                    opr = BusinessDataServiceHelper.Audit(context, mo.BusinessInfo, new object[] { opr.OperateResult[0].PKValue }, option);
                    KUtil.dw(logc, "Audit", opr);
                }
            }

            return opr;
        }

        /// <summary>
        /// 组合：保存、提交、审核
        /// </summary>
        /// <param name="context">上下文参数</param>
        /// <param name="formId">窗体标识</param>
        /// <param name="data">批量数据包</param>
        /// <param name="option">操作参数。</param>
        public static IOperationResult SaveSubmitAudit(Context context, string formId, DynamicObject[] data, OperateOption option = null)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));
            Assert.ArgumentNotNull(data, nameof(data));
            Assert.ArgumentNotZero(data.Length, "data.Length");

            logc.d(() => $"Call SaveSubmitAudit: [Context]context, {nameof(formId)}={formId}, [DynamicObject[]]data, [OperateOption]option");

            if (option == null)
            {
                option = OperateOption.Create();
                OperateOptionUtils.SetIgnoreWarning(option, true); // 忽略警告。
                option.SetIgnoreInteractionFlag(true); // 强制跳过交互。
                OperateOptionUtils.SetIgnoreScopeValidateFlag(option, true); // 禁用可用性方案检验
            }

            FormMetadata mo = FormMetaDataCache.GetCachedFormMetaData(context, formId);

            var opr = BusinessDataServiceHelper.Save(context, mo.BusinessInfo, data, option);
            KUtil.dw(logc, "Save", opr);
            // Only keys whose entry has SuccessStatus set go on to the next step. Example: save
            // entries with statuses true, false and true pass two keys to Submit. The same filter
            // is applied again to the submit entries before Audit, and the last step run decides
            // the returned result.
            if (opr.IsSuccess)
            {
                // 获取保存结果的主键
                var pkIdList = opr.OperateResult.Where(p => p.SuccessStatus).Select(p => p.PKValue).ToArray();

                opr = BusinessDataServiceHelper.Submit(context, mo.BusinessInfo, pkIdList, "Submit", option);
                KUtil.dw(logc, "Submit", opr);

                if (opr.IsSuccess)
                {
                    // 重新获取提审结果的主键
                    pkIdList = opr.OperateResult.Where(p => p.SuccessStatus).Select(p => p.PKValue).ToArray();

                    opr = BusinessDataServiceHelper.Audit(context, mo.BusinessInfo, pkIdList, option);
                    KUtil.dw(logc, "Audit", opr);
                }
            }

            return opr;
        }

        /// <summary>
        /// 删除单据
        /// </summary>
        /// <param name="context">上下文参数</param>
        /// <param name="formId">窗体标识</param>
        /// <param name="pkId">主键</param>
        /// <param name="option">操作参数。</param>
        public static IOperationResult Delete(Context context, string formId, object pkId, OperateOption option = null)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));
            Assert.ArgumentNotNull(pkId, nameof(pkId));

            logc.d(() => $"Call Delete: [Context]{nameof(context)}, {nameof(formId)}={formId}, {nameof(pkId)}={pkId}, [OperateOption]{nameof(option)}");

            if (option == null)
            {
                option = OperateOption.Create();
                OperateOptionUtils.SetIgnoreWarning(option, true); // 忽略警告。
                option.SetIgnoreInteractionFlag(true); // 强制跳过交互。
                OperateOptionUtils.SetIgnoreScopeValidateFlag(option, true); // 禁用可用性方案检验
            }

            FormMetadata mo = FormMetaDataCache.GetCachedFormMetaData(context, formId);

            // The single key is wrapped in a one-element array for the delete call.
            var opr = BusinessDataServiceHelper.Delete(context, mo.BusinessInfo, new object[] { pkId }, option);
            KUtil.dw(logc, "Delete", opr);
            return opr;
        }

        /// <summary>
        /// 删除单据
        /// </summary>
        /// <param name="context">上下文参数</param>
        /// <param name="formId">窗体标识</param>
        /// <param name="pkId">批量主键</param>
        /// <param name="option">操作参数。</param>
        public static IOperationResult Delete(Context context, string formId, object[] pkId, OperateOption option = null)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNullOrWhiteSpace(formId, nameof(formId));
            Assert.ArgumentNotNull(pkId, nameof(pkId));
            // The key array must not be empty; all keys are deleted in one call.
            Assert.ArgumentNotZero(pkId.Length, "pkId.Length");

            logc.d(() => $"Call Delete: [Context]context, {nameof(formId)}={formId}, {nameof(pkId)}={string.Join(",", pkId)}, [OperateOption]option");

            if (option == null)
            {
                option = OperateOption.Create();
                OperateOptionUtils.SetIgnoreWarning(option, true); // 忽略警告。
                option.SetIgnoreInteractionFlag(true); // 强制跳过交互。
                OperateOptionUtils.SetIgnoreScopeValidateFlag(option, true); // 禁用可用性方案检验
            }

            FormMetadata mo = FormMetaDataCache.GetCachedFormMetaData(context, formId);

            var opr = BusinessDataServiceHelper.Delete(context, mo.BusinessInfo, pkId, option);
            KUtil.dw(logc, "Delete", opr);
            return opr;
        }

        /// <summary>
        /// 增加操作校验返回结果服务的反馈处理
        /// </summary>
        /// <param name="opr">操作校验返回结果服务</param>
        public static void ThrowOperationResult(IOperationResult opr)
        {
            // 校验参数。
            if (opr == null)
            {
                // A null result is reported as the generic unknown-error exception.
                throw new Exception(ResManager.LoadKDString("未知异常！",
                            "a7708775f7354089",
                            "APP_ISVPAAC2016062210550",
                            new object[0]));
            }

            // (也可以自己先调用OperationResult.IsSuccess判断之后在取结果)
            // 如果不成功,则执行打印增加操作校验返回结果服务的反馈信息到日志的操作
            if (opr.IsSuccess)
            {
                // 已经处理成功，直接返回。
                return;
            }

            // Checks run in this order: success returns silently; pending interaction flags throw
            // the interaction's simple message, or a generic message when it is blank; a result
            // marked to show messages throws its merged failure messages, joined by newlines;
            // anything else throws the unknown-error message. Example: a failed save with two
            // validation errors and IsShowMessage set throws one exception whose text has two
            // lines.
            if (opr.InteractionContext != null &&
                opr.InteractionContext.Option.GetInteractionFlag().Count > 0)
            {
                // 程序逻辑要求必须交互。
                throw new Exception(string.IsNullOrWhiteSpace(opr.InteractionContext.SimpleMessage) ? ResManager.LoadKDString("特定异常！",
                            "9b187a39ab68430d",
                            "APP_ISVPAAC2016062210550",
                            new object[0]) : opr.InteractionContext.SimpleMessage);
            }
            else if (!opr.IsSuccess && opr.IsShowMessage)
            {
                opr.MergeValidateErrors();
                throw new Exception(string.Join(Environment.NewLine, opr.OperateResult.GetFailResult().Select(p => p.Message)));
            }
            else
            {
                throw new Exception(ResManager.LoadKDString("未知异常！",
                            "a7708775f7354089",
                            "APP_ISVPAAC2016062210550",
                            new object[0]));
            }
        }
        #endregion
        #region 静态自动化函数。

        /// <summary>
        /// 立即执行一个自动化流转。
        /// 指定对象上要有 Attribute
        /// </summary>
        /// <param name="context">上下文。</param>
        /// <param name="data">处理数据。</param>
        /// <returns>执行结果。</returns>
        public static MetadataStoreAccessor Automation(Context context, object data)
        {
            // Passes blank formId and objectId to the full overload.
            return Automation(context, data, "", "");
        }

        public static MetadataStoreAccessor Automation(Context context, object data, string formId, string objectId)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNull(data, nameof(data));

            logc.d(() => $"Call Automation: [Context]context, [object]data, {nameof(formId)}={formId}, {nameof(objectId)}={objectId}");

            // The schema is parsed from the runtime type of data together with the given IDs. When
            // it names no handler, MetadataStoreAction itself is used.
            var schema = MetadataStoreAction.MetadataSchemaParser(context, data.GetType(), formId, objectId);
            if (schema.Handler == null)
            {
                schema.Handler = typeof(MetadataStoreAction);
            }

            logc.d(() => $"Schema: FormId={schema.FormId}, Handler={schema.Handler.FullName}");

            // Scoped(context) runs before the handler is resolved.
            KDRvltServiceExtensions.Dependencies.Scoped(context);

            // The resolved service must be a MetadataStoreAction or derive from it. Any other type
            // becomes null through the as-cast and raises InvalidOperationException.
            var instance = KDRvltServiceExtensions.Dependencies.GetRequiredService(schema.Handler) as MetadataStoreAction;
            if (instance == null)
            {
                throw new InvalidOperationException();
            }

            // Returns the accessor produced by the handler's Invoke. It is IDisposable, and
            // disposing it closes its view and model.
            return instance.Invoke(schema, data);
        }

        /// <summary>
        /// 用指定的数据包执行自动化流转。
        /// </summary>
        /// <param name="context">上下文。</param>
        /// <param name="accessor">存储包控制器。</param>
        /// <param name="data">处理数据。</param>
        public static void Automation(Context context, MetadataStoreAccessor accessor, object data)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNull(accessor, nameof(accessor));
            Assert.ArgumentNotNull(data, nameof(data));

            logc.d(() => $"Call Automation: [Context]context, [MetadataStoreAccessor]accessor, [object]data");

            // The accessor's FormId feeds the parser, and FormId is null until Creator has run on
            // that accessor; the object ID is always blank here.
            var schema = MetadataStoreAction.MetadataSchemaParser(context, data.GetType(), accessor.FormId, "");
            if (schema.Handler == null)
            {
                schema.Handler = typeof(MetadataStoreAction);
            }

            logc.d(() => $"Schema: FormId={schema.FormId}, Handler={schema.Handler.FullName}");

            KDRvltServiceExtensions.Dependencies.Scoped(context);

            var instance = KDRvltServiceExtensions.Dependencies.GetRequiredService(schema.Handler) as MetadataStoreAction;
            if (instance == null)
            {
                throw new InvalidOperationException();
            }

            // The handler works on the given accessor, and nothing is returned.
            instance.Invoke(schema, accessor, data);
        }
        #endregion

        /// <summary>
        /// 针对任意的业务进行单据数据转换。
        /// </summary>
        /// <param name="context">上下文。</param>
        /// <param name="srcFormId">源单业务对象标识。</param>
        /// <param name="tarFormId">目标单业务对象标识。</param>
        /// <param name="pushArgs">转换参数平台ConvertServiceHelper.Push附带这个参数，里面的参数都有含义。</param>
        /// <param name="option">操作参数平台ConvertServiceHelper.Push附带这个参数，通常param为true，有特殊要求时设置。</param>
        /// <returns></returns>
        public static IEnumerable<DynamicObject> Push(Context context, string srcFormId, string tarFormId, PushArgs pushArgs, OperateOption option)
        {
            // 校验参数。
            Assert.ArgumentNotNull(context, nameof(context));
            Assert.ArgumentNotNullOrWhiteSpace(srcFormId, nameof(srcFormId));
            Assert.ArgumentNotNullOrWhiteSpace(tarFormId, nameof(tarFormId));
            Assert.ArgumentNotNull(pushArgs, nameof(pushArgs));
            Assert.ArgumentNotNull(option, nameof(option));

            // Uses the same rule choice as the instance Push, including writing the chosen rule
            // back into pushArgs, but a missing rule is thrown without being logged. No view is
            // opened and no organization is switched. Every converted target package is returned,
            // so a conversion that produces several bills is accepted here.
            logc.d(() => $"Call Push: [Context]context, {nameof(srcFormId)}={srcFormId}, {nameof(tarFormId)}={tarFormId}, [PushArgs]pushArgs, [OperateOption]option");

            #region 转换预处理

            if (pushArgs.ConvertRule == null)
            {
                var rules = ConvertServiceHelper.GetConvertRules(context, srcFormId, tarFormId);

                // 指定默认选单流程。
                ConvertRuleElement rule = rules.FirstOrDefault(p => p.IsDefault && !p.Invisible);
                if (rule == null)
                {
                    rule = rules.FirstOrDefault(p => p.IsDefault);
                }

                if (rule == null)
                {
                    throw new Exception(ResManager.LoadKDString("未找到默认选单流程！",
                    "ba7d805e5bdb412f",
                    "APP_ISVPAAC2016062210550",
                    new object[0]));
                }
                else
                {
                    logc.d(() => $"Set PushArgs.ConvertRule: Id={rule.Id}, Key={rule.Key}, Name={rule.Name}");
                }

                pushArgs.ConvertRule = rule;
            }
            else
            {
                // 指定默认选单流程。
                ConvertRuleElement rule = pushArgs.ConvertRule;

                logc.d(() => $"PushArgs.ConvertRule: Id={rule.Id}, Key={rule.Key}, Name={rule.Name}");
            }
            #endregion

            logc.d(() => $"Call ConvertServiceHelper.Push");

            // 根据指定的转换流程进行自动转换。
            var pushResult = ConvertServiceHelper.Push(context, pushArgs, option);
            if (!pushResult.IsSuccess)
            {
                pushResult.MergeValidateErrors();
                var ex = new Exception(string.Join(Environment.NewLine, pushResult.OperateResult.GetFailResult().Select(p => p.Message)));
                logc.e(ex);
                throw ex;
            }

            logc.d(() => $"Call ConvertServiceHelper.Push End");

            // Returns a list of the converted target DataEntity objects; nothing is saved, and
            // persisting them is left to methods such as Save or SaveSubmitAudit.
            return pushResult.TargetDataEntities.Select(p => p.DataEntity).ToList();
        }
    }
}
