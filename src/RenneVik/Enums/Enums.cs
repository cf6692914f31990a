/*
 * Enumerations shared by the services: error codes with their messages, sync outcomes, tree node
 * types, material classes and combinable project business kinds.
 */
namespace RenneVik.Enums;

public enum ErrorCode
{
    [ErrorCodeItemMetadata("参数不能为空")] D0001,
    [ErrorCodeItemMetadata("参数错误")] D1000,
    [ErrorCodeItemMetadata("参数错误")] d1003,
    [ErrorCodeItemMetadata("记录不存在")] D1005,
    [ErrorCodeItemMetadata("记录不存在")] d1005,
    [ErrorCodeItemMetadata("记录已存在")] D1009,
    [ErrorCodeItemMetadata("禁止删除")] D45,
    [ErrorCodeItemMetadata("数据不存在")] D5,
    [ErrorCodeItemMetadata("版本不存在或存在暂存版本")] D5000,
    [ErrorCodeItemMetadata("参数错误")] ParamError,
    [ErrorCodeItemMetadata("数据未找到")] DataNotFound,
    [ErrorCodeItemMetadata("数据不存在")] DataNotExists,
    [ErrorCodeItemMetadata("参数不一致")] InconsistentParameters,
}

public enum SyncStatus
{
    Fail = 0,
    Success = 1,
    /// <summary>
    /// DONE and Synced are aliases of Success with the same value 1, so they compare equal. Fail is
    /// 0, the default of an unset SyncStatus.
    /// </summary>
    DONE = Success,
    Synced = Success,
}

/// <summary>预算结构树节点类型</summary>
public enum BudgetTreeType
{
    Project = 0,
    WorkArea = 1,
    Department = 2,
    Building = 3,
    Floor = 4,
    Custom = 5,
    Material = 6,
}

/// <summary>物料大分类</summary>
public enum MaterialBigType
{
    Concrete = 1,
    Rebar = 2,
    Tools = 3,
}

/// <summary>项目业务类别，可组合</summary>
[Flags]
public enum ProjectBusiness
{
    /// <summary>
    /// The values are powers of two, so kinds combine: Building | Decoration is 5.
    /// </summary>
    Building = 1,
    Installation = 2,
    Decoration = 4,
    Municipal = 8,
}
