/*
 * Enums for pipeline stages, including None and Failure, and for update-prompt choices.
 */
namespace norbeLix.BL.Enums;

public enum EPipelineStep
{
    None,
    RccParsing,
    SampleAnnotation,
    PreparePipeline,
    Execute,
    Failure
}

public enum EUpdateAction
{
    UpdateNow,
    RemindMeLater,
    Ignore
}
