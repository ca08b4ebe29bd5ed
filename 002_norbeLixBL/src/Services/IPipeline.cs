/*
 * Contract for a staged study pipeline: an R executor is injected, Setup supplies study name, path
 * and input file lists, then each step runs through DoAction or its own method, streaming text
 * through output and error callbacks.
 */
using norbeLix.BL.Enums;
using norbeLix.BL.Models;

namespace norbeLix.BL.Services;

public interface IPipeline
{
    void SetRExecutor(IRExecutor rExecutor);
    void Reset();
    void Setup(string studyName, string studyPath, List<string> rccFiles, List<string> annotationFiles);

    /// <summary>
    /// Unlike the per-step methods, both callbacks are optional here and default to null.
    /// </summary>
    Task<string> DoAction(EPipelineStep action, Action<string> onOutput = null, Action<string> onError = null);

    Task<string> ParseRCCFiles(Action<string> onOutput, Action<string> onError);
    Task<string> AnnotateSamples(Action<string> onOutput, Action<string> onError);
    Task<string> PreparePipeline(Action<string> onOutput, Action<string> onError);
    Task<string> ExecutePipeline(Action<string> onOutput, Action<string> onError);
    FileItem GetStepArtifact(EPipelineStep step);
}
