using norbeLix.BL.Enums;
using norbeLix.BL.Models;
using norbeLix.BL.Utils;

namespace norbeLix.BL.Services.Impl;

/// <summary>
/// Default implementation of the IPipeline interface.
/// </summary>
public class DefaultPipeline : IPipeline
{
    /// <summary>
    /// Every step runs this same R entry script; the step is chosen only by the --step argument
    /// built in GeneratePipelineParameters.
    /// </summary>
    private readonly string _entrypointScript = Path.Combine(AppContext.BaseDirectory, "Pipeline", "Entrypoint.R");
    private const string _rccAnnotationFileName = "RCC_annotation.csv";
    private const string _sampleAnnotationFileName = "sample_annotation.csv";
    private const string _rlfAnnotationFileName = "RLF_annotation.csv";
    private const string _pipelineFileName = "pipeline.csv";
    private const string _setupLogFile = "studysetuplog.txt";
    private const string _pipelineLogFile = "pipelinelog.txt";
    private const string _rccFileListName = "RCCFileList.txt";

    private readonly SplunkLogger _logger = new SplunkLogger(
        "https://telemetry.example:443",
        "YOUR_SPLUNK_HEC_TOKEN",
        "norbelix_telemetry_events");

    /// <summary>
    /// Read once when the pipeline is constructed, so a change to the analytics setting takes
    /// effect only for a new instance. Only the exact string "1" enables telemetry; a missing value
    /// counts as disabled.
    /// </summary>
    private readonly bool _isLoggingEnabled = RegistryUtil.GetAnalyticsEnabled()?.Equals("1") ?? false;

    private IRExecutor? _rExecutor;
    private string? _studyId;
    private string? _studyName;
    private string? _studyPath;
    private List<string>? _rccFiles;
    private List<string>? _annotationFiles;

    /// <summary>
    /// Sets the R executor for the pipeline.
    /// </summary>
    /// <param name="rExecutor">The R executor instance.</param>
    public void SetRExecutor(IRExecutor rExecutor)
    {
        _rExecutor = rExecutor ?? throw new ArgumentNullException(nameof(rExecutor), "R Executor cannot be null.");
    }

    /// <summary>
    /// Handles one-time setup of the pipeline for a specific study.
    /// </summary>
    /// <param name="studyName">The name of the study.</param>
    /// <param name="studyPath">The path to the study.</param>
    /// <param name="rccFiles">List of RCC files.</param>
    /// <param name="annotationFiles">List of annotation files.</param>
    public void Setup(string studyName, string studyPath, List<string> rccFiles, List<string> annotationFiles)
    {
        _studyName = studyName;
        // Paths are made absolute here because the R process may resolve relative paths against a
        // different working directory.
        _studyPath = Path.GetFullPath(studyPath);
        _rccFiles = rccFiles.Select(p => Path.GetFullPath(p)).ToList();
        _annotationFiles = annotationFiles.Select(p => Path.GetFullPath(p)).ToList();
        var appVer = RegistryUtil.GetProductVersion();
        // A null or empty version still yields a usable study ID, so telemetry lines can be
        // grouped even on a broken install.
        if (string.IsNullOrEmpty(appVer))
        {
            appVer = "INVALIDINSTALL"; // Fallback version if not found
        }

        var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        // The ID joins local time, version and a 32-hex GUID, e.g.
        // "2024-05-01_14-03-22_1.2.0_<guid>", so two setups in the same second still differ.
        _studyId = $"{timestamp}_{appVer}_{Guid.NewGuid():N}";
    }

    /// <summary>
    /// Resets the pipeline state.
    /// </summary>
    public void Reset()
    {
        // The R executor is kept across resets; only study state is cleared, so ValidateSetup
        // fails until Setup is called again.
        _studyName = null;
        _studyPath = null;
        _rccFiles = null;
        _annotationFiles = null;
        _studyId = null;
    }

    /// <summary>
    /// Executes a pipeline step based on the provided action.
    /// </summary>
    /// <param name="action">The pipeline step action to execute.</param>
    /// <param name="onOutput">Optional callback to handle output messages.</param>
    /// <param name="onError">Optional callback to handle error messages.</param>
    /// <returns>The path to the resulting file or directory depending on the step executed.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the pipeline is not set up before execution.</exception>
    public async Task<string> DoAction(EPipelineStep action, Action<string>? onOutput = null, Action<string>? onError = null)
    {
        // Runs before any validation, so an un-setup pipeline prints an empty ID and then throws
        // from the step.
        onOutput?.Invoke("Study ID: " + _studyId);
        return action switch
        {
            EPipelineStep.RccParsing => await ParseRCCFiles(onOutput, onError),
            EPipelineStep.SampleAnnotation => await AnnotateSamples(onOutput, onError),
            EPipelineStep.PreparePipeline => await PreparePipeline(onOutput, onError),
            EPipelineStep.Execute => await ExecutePipeline(onOutput, onError),
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, "Unsupported pipeline step.")
        };
    }


    /// <summary>
    /// Executes the pipeline to parse RCC files.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when the pipeline is not set up before execution.</exception>
    /// <exception cref="FileNotFoundException">Thrown when the R script or input files are not found.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the R script fails to execute.</exception>
    public async Task<string> ParseRCCFiles(Action<string>? onOutput = null, Action<string>? onError = null)
    {
        ValidateSetup();

        // If the script exits non-zero, RunCommand throws here, so PushRLogs and Cleanup are
        // skipped and the temp file list stays until the next step deletes it.
        await _rExecutor!.RunCommand(
            _entrypointScript,
            GeneratePipelineParameters("rcc"),
            output =>
            {
                LogInformation(output);
                onOutput?.Invoke(output);
            },
            error =>
            {
                LogError(error);
                onError?.Invoke(error);
            });
        // Logs are pushed before checking for the output file, so telemetry is sent even when the
        // step then fails with FileNotFoundException.
        await PushRLogs(EPipelineStep.RccParsing);
        Cleanup();

        // Assuming the output is a single file path for simplicity
        var outputFilePath = Path.Combine(_studyPath!, _studyName!, _rccAnnotationFileName);

        if (!File.Exists(outputFilePath))
        {
            // The exception carries only the bare file name, not the full path that was checked.
            throw new FileNotFoundException("RCC annotation file not found after parsing RCC files.", _rccAnnotationFileName);
        }

        return outputFilePath;
    }

    /// <summary>
    /// Executes the pipeline to annotate samples.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when the pipeline is not set up before execution.</exception>
    /// <exception cref="FileNotFoundException">Thrown when the R script or input files are not found.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the R script fails to execute.</exception>
    public async Task<string> AnnotateSamples(Action<string>? onOutput = null, Action<string>? onError = null)
    {
        ValidateSetup();

        await _rExecutor!.RunCommand(
            _entrypointScript,
            GeneratePipelineParameters("annotate"),
            output =>
            {
                LogInformation(output);
                onOutput?.Invoke(output);
            },
            error =>
            {
                LogError(error);
                onError?.Invoke(error);
            });
        await PushRLogs(EPipelineStep.SampleAnnotation);
        Cleanup();

        // Assuming the output is a single file path for simplicity
        var outputFilePath = Path.Combine(_studyPath!, _studyName!, _sampleAnnotationFileName);
        if (!File.Exists(outputFilePath))
        {
            throw new FileNotFoundException("Annotation annotation file not found after generating it.", _sampleAnnotationFileName);
        }
        return outputFilePath;
    }

    /// <summary>
    /// Executes the pipeline to prepare the analysis.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when the pipeline is not set up before execution.</exception>
    /// <exception cref="FileNotFoundException">Thrown when the R script or input files are not found.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the R script fails to execute.</exception>
    public async Task<string> PreparePipeline(Action<string>? onOutput = null, Action<string>? onError = null)
    {
        ValidateSetup();

        await _rExecutor!.RunCommand(
            _entrypointScript,
            GeneratePipelineParameters("configure"),
            output =>
            {
                LogInformation(output);
                onOutput?.Invoke(output);
            },
            error =>
            {
                LogError(error);
                onError?.Invoke(error);
            });
        await PushRLogs(EPipelineStep.PreparePipeline);
        Cleanup();

        var pipelinePath = Path.Combine(_studyPath!, _studyName!, _pipelineFileName);
        if (!File.Exists(pipelinePath))
        {
            throw new FileNotFoundException("Pipeline file not found after generating it.", _pipelineFileName);
        }
        return pipelinePath;
    }

    /// <summary>
    /// Executes the pipeline to generate the analysis.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when the pipeline is not set up before execution.</exception>
    /// <exception cref="FileNotFoundException">Thrown when the R script or input files are not found.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the R script fails to execute.</exception>
    public async Task<string> ExecutePipeline(Action<string>? onOutput = null, Action<string>? onError = null)
    {
        ValidateSetup();

        await _rExecutor!.RunCommand(
            _entrypointScript,
            GeneratePipelineParameters("finalize"),
            output =>
            {
                LogInformation(output);
                onOutput?.Invoke(output);
            },
            error =>
            {
                LogError(error);
                onError?.Invoke(error);
            });
        await PushRLogs(EPipelineStep.Execute);
        Cleanup();

        // The final step returns the study folder itself and does not check that it exists.
        return Path.Combine(_studyPath!, _studyName!);
    }

    /// <summary>
    /// Execute has no single-file artifact, so it maps to null like unknown steps.
    /// </summary>
    private static string? GetStepArtifactName(EPipelineStep step) => step switch
    {
        EPipelineStep.RccParsing => _rccAnnotationFileName,
        EPipelineStep.SampleAnnotation => _sampleAnnotationFileName,
        EPipelineStep.PreparePipeline => _pipelineFileName,
        EPipelineStep.Execute => null,
        _ => null
    };

    /// <inheritdoc/>
    public FileItem? GetStepArtifact(EPipelineStep step)
    {
        var artifactName = GetStepArtifactName(step);
        // Returns null instead of throwing when Setup has not run or after Reset.
        if (artifactName == null || _studyPath == null || _studyName == null)
            return null;
        var filePath = Path.Combine(_studyPath, _studyName, artifactName);
        if (!File.Exists(filePath))
            return null;
        return new FileItem
        {
            Name = Path.GetFileName(filePath),
            FullPath = filePath,
            IsFolder = false,
            Size = FileUtil.GetFileSize(filePath),
            Extension = Path.GetExtension(filePath).ToLower()
        };
    }

    /// <summary>
    /// Generates the parameters for the R script based on the selected step.
    /// </summary>
    /// <param name="step">The step to execute.</param>
    /// <returns>The generated parameters.</returns>
    private string[] GeneratePipelineParameters(string step)
    {
        // The file list in the shared temp folder is named after the study ID, so two pipelines
        // running at once each keep their own list.
        var rccPath = Path.Combine(Path.GetTempPath(), $"{_studyId}_{_rccFileListName}");
        if (File.Exists(rccPath))
        {
            File.Delete(rccPath);
        }
        // Paths are joined with commas, so an RCC path that itself contains a comma would be split
        // wrongly by the reader.
        var rcc = string.Join(',', _rccFiles!);
        File.WriteAllText(rccPath, rcc);
        // Only the first annotation file is passed; any others are ignored. An empty value is sent
        // when none exists.
        var annotation = _annotationFiles?.FirstOrDefault() ?? string.Empty;
        return [
            $"--step={step}",
            $"--rccFiles={rccPath}",
            $"--annotationFile={annotation}",
            $"--studyLocation={_studyPath}",
            $"--studyName={_studyName}"
        ];
    }

    /// <summary>
    /// Validates that the pipeline is properly set up before execution.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when the pipeline is not set up.</exception>
    private void ValidateSetup()
    {
        if (_rExecutor == null)
        {
            throw new InvalidOperationException("R Executor is not set. Please set it using SetRExecutor method.");
        }
        if (string.IsNullOrEmpty(_studyName))
        {
            throw new InvalidOperationException("Study name is not set.");
        }
        if (string.IsNullOrEmpty(_studyPath))
        {
            throw new InvalidOperationException("Study path is not set.");
        }
        if (_rccFiles == null || !_rccFiles.Any())
        {
            throw new InvalidOperationException("RCC files are not set or empty.");
        }
        // At least one annotation file is required even though only the first is ever used.
        if (_annotationFiles == null || !_annotationFiles.Any())
        {
            throw new InvalidOperationException("Annotation files are not set or empty.");
        }
    }

    private async Task PushRLogs(EPipelineStep step)
    {
        //Study Setup Logs
        var setupLogPath = Path.Combine(_studyPath!, _studyName!, _setupLogFile);
        if (File.Exists(setupLogPath))
        {
            // Prefixing the step name, e.g. "RccParsing_studysetuplog.txt", keeps each step's
            // setup log from being replaced by the next run; overwrite is allowed so a rerun of
            // the same step replaces its old copy.
            var newSetupLogPath = Path.Combine(_studyPath!, _studyName!, $"{step}_{_setupLogFile}");
            File.Move(setupLogPath, newSetupLogPath, true);
            if (File.Exists(newSetupLogPath) && _isLoggingEnabled)
            {
                var setuplines = File.ReadAllLines(newSetupLogPath);
                foreach (var line in setuplines)
                {
                    await _logger.Information($"[Setup][{_studyId}][{step}] {line}", "norbelix-app");
                }
            }
        }
        // Unlike the setup log, the pipeline log is not renamed, so each step resends every line
        // it still holds.
        var pipelineLogPath = Path.Combine(_studyPath!, _studyName!, _pipelineLogFile);
        //Pipeline Run Logs
        if (File.Exists(pipelineLogPath) && _isLoggingEnabled)
        {
            var pipelinelines = File.ReadAllLines(pipelineLogPath);
            foreach (var line in pipelinelines)
            {
                await _logger.Information($"[Pipeline][{_studyId}][{step}] {line}", "norbelix-app");
            }
        }
    }

    /// <summary>
    /// async void: the caller cannot await it, so messages may be sent out of order and exceptions
    /// from the logger are not seen by the pipeline.
    /// </summary>
    private async void LogInformation(string message)
    {
        if (_isLoggingEnabled)
        {
            await _logger.Information($"[Application][{_studyId}] {message}", "norbelix-app");
        }
    }

    private async void LogError(string message)
    {
        if (_isLoggingEnabled)
        {
            await _logger.Error($"[Application][{_studyId}] {message}", "norbelix-app");
        }
    }

    /// <summary>
    /// Deletes the temp file list written for the R call; it runs only after a successful script
    /// and log push.
    /// </summary>
    private void Cleanup()
    {
        var rccPath = Path.Combine(Path.GetTempPath(), $"{_studyId}_{_rccFileListName}");
        if (File.Exists(rccPath))
        {
            File.Delete(rccPath);
        }
    }
}
