# Stand-in for the app's R analysis pipeline (Pipeline/Entrypoint.R): the four steps the app runs,
# each computing its outputs from its inputs. Called by DefaultPipeline as
#   Rscript Entrypoint.R --step=rcc|annotate|configure|finalize --rccFiles=<list file>
#     --annotationFile=<csv> --studyLocation=<base folder> --studyName=<study>
# Bad input ends with a message on stderr and a non-zero exit.

rcc_columns <- c("path", "filename", "id_from_rcc", "cartridge", "rlf", "analyte",
                 "unique_sample_id", "batch", "is_reference", "protein_prep_batch")
pipeline_columns <- c("Module", "Name", "Variables", "Sample_Subset", "Module_Specific",
                      "Plot_Type", "Plot_Width_Factor", "Plot_Height_Factor")

parse_args <- function(args) {
  values <- list()
  for (arg in args) {
    kv <- regmatches(arg, regexpr("=", arg), invert = TRUE)[[1]]
    if (length(kv) == 2 && startsWith(kv[1], "--")) values[[substring(kv[1], 3)]] <- kv[2]
  }
  for (name in c("step", "rccFiles", "annotationFile", "studyLocation", "studyName")) {
    if (is.null(values[[name]])) stop("Missing argument --", name, "=")
  }
  values
}

read_csv <- function(path) {
  if (!file.exists(path)) stop("File not found: ", path)
  read.csv(path, colClasses = "character", check.names = FALSE, na.strings = character(0))
}

write_csv <- function(data, path) write.csv(data, path, row.names = FALSE, na = "")

is_true <- function(x) toupper(trimws(x)) %in% c("TRUE", "T", "YES", "1")

# One RCC file: its sample and lane attributes and the Code_Summary counts.
read_rcc <- function(path) {
  if (!file.exists(path)) stop("Cannot read RCC file: ", path)
  lines <- trimws(readLines(path, warn = FALSE))
  section <- function(name) {
    start <- which(lines == paste0("<", name, ">"))
    end <- which(lines == paste0("</", name, ">"))
    if (length(start) == 0 || length(end) == 0 || end[1] <= start[1])
      stop("Not a valid RCC file (no <", name, "> section): ", path)
    body <- lines[seq(start[1], end[1])]
    body[-c(1, length(body))][nzchar(body[-c(1, length(body))])]
  }
  attributes <- function(name) {
    kv <- strsplit(section(name), ",", fixed = TRUE)
    setNames(vapply(kv, function(x) paste(x[-1], collapse = ","), ""), vapply(kv, `[`, "", 1))
  }
  sample <- attributes("Sample_Attributes")
  lane <- attributes("Lane_Attributes")
  codes <- read.csv(text = section("Code_Summary"), colClasses = "character", check.names = FALSE)
  codes$Count <- as.numeric(codes$Count)
  if (any(is.na(codes$Count))) stop("RCC file has non-numeric counts: ", path)
  analyte <- if (!is.na(sample["AssayType"]) && nzchar(sample["AssayType"])) {
    unname(sample["AssayType"])
  } else if (any(grepl("miR", codes$Name))) "miRNA" else "mRNA"
  list(path = path, id = unname(sample["ID"]), rlf = unname(sample["GeneRLF"]),
       cartridge = unname(lane["CartridgeID"]), analyte = analyte, codes = codes)
}

study_folder <- function(args) file.path(args$studyLocation, args$studyName)

setup_log <- function(args, ...) {
  line <- paste0(format(Sys.time(), "%Y-%m-%d %H:%M:%S"), " ", ...)
  cat(line, "\n", sep = "")
  cat(line, "\n", sep = "", file = file.path(study_folder(args), "studysetuplog.txt"), append = TRUE)
}

step_rcc <- function(args) {
  if (!file.exists(args$rccFiles)) stop("RCC file list not found: ", args$rccFiles)
  paths <- strsplit(paste(readLines(args$rccFiles, warn = FALSE), collapse = ""), ",", fixed = TRUE)[[1]]
  paths <- paths[nzchar(paths)]
  if (length(paths) == 0) stop("No RCC files given")
  rccs <- lapply(paths, read_rcc)
  dir.create(study_folder(args), recursive = TRUE, showWarnings = FALSE)
  cartridges <- unique(vapply(rccs, `[[`, "", "cartridge"))
  rows <- do.call(rbind, lapply(rccs, function(r) data.frame(
    path = r$path, filename = basename(r$path), id_from_rcc = r$id, cartridge = r$cartridge,
    rlf = r$rlf, analyte = r$analyte, unique_sample_id = make.names(r$id),
    batch = as.character(match(r$cartridge, cartridges)), is_reference = "FALSE",
    protein_prep_batch = "", stringsAsFactors = FALSE)))
  write_csv(rows[, rcc_columns], file.path(study_folder(args), "RCC_annotation.csv"))
  setup_log(args, "Parsed ", nrow(rows), " RCC files over ", length(cartridges), " cartridge(s); analytes: ",
            paste(unique(rows$analyte), collapse = ", "))
}

step_annotate <- function(args) {
  rcc <- read_csv(file.path(study_folder(args), "RCC_annotation.csv"))
  if (any(!nzchar(rcc$unique_sample_id))) stop("RCC annotation has an empty unique_sample_id")
  ids <- unique(rcc$unique_sample_id)
  annotation <- if (nzchar(args$annotationFile)) read_csv(args$annotationFile) else data.frame()
  matched <- if (ncol(annotation) > 0) match(ids, annotation[[1]]) else rep(NA_integer_, length(ids))
  from_annotation <- function(column, default) {
    if (!column %in% names(annotation)) return(default)
    ifelse(is.na(matched), default, annotation[[column]][matched])
  }
  samples <- data.frame(unique_id = ids, stringsAsFactors = FALSE)
  samples$display_id <- from_annotation("display_id", ids)
  reference <- vapply(ids, function(id) any(is_true(rcc$is_reference[rcc$unique_sample_id == id])), TRUE)
  samples$is_reference <- ifelse(reference | is_true(from_annotation("is_reference", "FALSE")), "TRUE", "FALSE")
  for (analyte in unique(rcc$analyte)) samples[[paste0(analyte, "_discard")]] <- "FALSE"
  custom <- setdiff(names(annotation)[-1], c("unique_id", "display_id", "is_reference"))
  for (column in custom) samples[[column]] <- from_annotation(column, "")
  write_csv(samples, file.path(study_folder(args), "sample_annotation.csv"))
  setup_log(args, "Annotated ", nrow(samples), " samples, ", sum(!is.na(matched)), " found in the annotation file")
}

step_configure <- function(args) {
  rcc <- read_csv(file.path(study_folder(args), "RCC_annotation.csv"))
  samples <- read_csv(file.path(study_folder(args), "sample_annotation.csv"))
  analytes <- unique(rcc$analyte)
  normalization <- c(mRNA = "mRNA_selectHKs", Protein = "protein_norm_igg_adaptive", miRNA = "miRNA_ligation")
  custom <- setdiff(names(samples), c("unique_id", "display_id", "is_reference"))
  custom <- custom[!grepl("_discard$", custom)]
  variable <- if (length(custom) > 0) custom[1] else ""
  module <- function(module, name, variables = "", specific = "", plot = "svg")
    data.frame(Module = module, Name = name, Variables = variables, Sample_Subset = "",
               Module_Specific = specific, Plot_Type = plot, Plot_Width_Factor = "1",
               Plot_Height_Factor = "1", stringsAsFactors = FALSE)
  pipeline <- rbind(
    module("load_rccs", "load_rccs", specific = if (length(analytes) > 1) "merge" else ""),
    module("Normalization", "normalization",
           specific = paste(na.omit(normalization[analytes]), collapse = "::")),
    module("PCA", "pca", variables = variable),
    module("Boxplot", "boxplot", variables = variable, plot = "png"))
  write_csv(pipeline[, pipeline_columns], file.path(study_folder(args), "pipeline.csv"))
  setup_log(args, "Configured ", nrow(pipeline), " modules for analytes: ", paste(analytes, collapse = ", "))
}

geomean <- function(x) exp(mean(log(pmax(x, 1))))

# Scales each sample (column) so that the chosen reference rows have the same geometric mean.
scale_to <- function(counts, rows) {
  if (!any(rows)) return(counts)
  factors <- apply(counts[rows, , drop = FALSE], 2, geomean)
  sweep(counts, 2, factors / geomean(factors), "/")
}

normalize <- function(counts, classes, names, analyte, specific) {
  keys <- tolower(trimws(strsplit(specific, "::|;|,")[[1]]))
  if (analyte == "mRNA") {
    counts <- scale_to(counts, classes == "Positive")
    if ("mrna_selecthks" %in% keys) counts <- scale_to(counts, classes == "Housekeeping")
  } else if (analyte == "Protein") {
    if ("protein_norm_igg" %in% keys || "protein_norm_igg_adaptive" %in% keys)
      counts <- scale_to(counts, grepl("IgG", names))
    else if ("protein_norm_hk" %in% keys) counts <- scale_to(counts, classes == "Housekeeping")
    else if ("protein_norm_q9" %in% keys) {
      q9 <- apply(counts, 2, quantile, 0.9)
      counts <- sweep(counts, 2, q9 / geomean(q9), "/")
    }
  } else if (analyte == "miRNA") {
    if ("mirna_ligation" %in% keys) counts <- scale_to(counts, classes == "Ligation")
    else if ("mirna_ligation_plus_hk" %in% keys)
      counts <- scale_to(scale_to(counts, classes == "Ligation"), classes == "Housekeeping")
    else if ("mirna_top100" %in% keys) {
      top <- apply(counts, 2, function(x) mean(sort(x, decreasing = TRUE)[seq_len(min(100, length(x)))]))
      counts <- sweep(counts, 2, top / mean(top), "/")
    }
  }
  counts
}

plot_to <- function(row, folder, draw) {
  type <- if (row$Plot_Type %in% c("svg", "png", "tiff")) row$Plot_Type else "svg"
  width <- 7 * max(as.numeric(row$Plot_Width_Factor), 0.1, na.rm = TRUE)
  height <- 7 * max(as.numeric(row$Plot_Height_Factor), 0.1, na.rm = TRUE)
  file <- file.path(folder, paste0(row$Name, ".", type))
  switch(type,
         svg = svg(file, width = width, height = height),
         png = png(file, width = width, height = height, units = "in", res = 96, type = "cairo"),
         tiff = tiff(file, width = width, height = height, units = "in", res = 96, type = "cairo"))
  tryCatch(draw(), finally = dev.off())
}

step_finalize <- function(args) {
  folder <- study_folder(args)
  rcc <- read_csv(file.path(folder, "RCC_annotation.csv"))
  samples <- read_csv(file.path(folder, "sample_annotation.csv"))
  pipeline <- read_csv(file.path(folder, "pipeline.csv"))
  log_file <- file.path(folder, "pipelinelog.txt")
  log <- function(...) {
    line <- paste0(format(Sys.time(), "%Y-%m-%d %H:%M:%S"), " ", ...)
    cat(line, "\n", sep = "")
    cat(line, "\n", sep = "", file = log_file, append = TRUE)
  }
  if (!"load_rccs" %in% pipeline$Module) stop("pipeline.csv has no load_rccs module")

  # Counts per analyte: rows are probes, columns the samples not discarded for that analyte.
  data <- list()
  for (analyte in unique(rcc$analyte)) {
    rows <- rcc[rcc$analyte == analyte, ]
    discard <- paste0(analyte, "_discard")
    if (discard %in% names(samples))
      rows <- rows[!rows$unique_sample_id %in% samples$unique_id[is_true(samples[[discard]])], ]
    if (nrow(rows) == 0) next
    rccs <- lapply(rows$path, read_rcc)
    codes <- rccs[[1]]$codes
    counts <- sapply(rccs, function(r) r$codes$Count[match(codes$Name, r$codes$Name)])
    counts <- matrix(counts, nrow = nrow(codes), dimnames = list(codes$Name, rows$unique_sample_id))
    counts[is.na(counts)] <- 0
    data[[analyte]] <- list(counts = counts, classes = codes$CodeClass, names = codes$Name)
  }
  log("Study ", args$studyName, ": ", nrow(pipeline), " modules over ", length(data), " analyte(s)")

  # QC is not a row of pipeline.csv: the pipeline runs it on every analyte by itself.
  log("Running QC")
  for (analyte in names(data)) {
    d <- data[[analyte]]
    write_csv(data.frame(sample = colnames(d$counts), total_counts = colSums(d$counts),
                         positive_geomean = apply(d$counts[d$classes == "Positive", , drop = FALSE], 2, geomean)),
              file.path(folder, paste0("qc_", analyte, ".csv")))
  }

  for (i in seq_len(nrow(pipeline))) {
    row <- pipeline[i, ]
    log("Running module ", row$Module, " (", row$Name, ")")
    subset <- row$Sample_Subset
    keep <- if (nzchar(subset) && subset %in% names(samples)) samples$unique_id[is_true(samples[[subset]])] else samples$unique_id
    for (analyte in names(data)) {
      d <- data[[analyte]]
      counts <- d$counts[, colnames(d$counts) %in% keep, drop = FALSE]
      out <- function(suffix) file.path(folder, paste0(row$Name, "_", analyte, "_", suffix, ".csv"))
      switch(row$Module,
        load_rccs = write.csv(counts, out("counts")),
        Normalization = {
          normalized <- normalize(counts, d$classes, d$names, analyte, row$Module_Specific)
          data[[analyte]]$normalized <- normalized
          write.csv(round(normalized, 4), out("normalized"))
        },
        PCA = {
          values <- log2(if (is.null(d$normalized)) counts else d$normalized[, colnames(counts), drop = FALSE]) 
          values <- values[apply(values, 1, var) > 0, , drop = FALSE]
          if (ncol(values) < 2 || nrow(values) < 2) { log("PCA needs two samples and two varying probes"); next }
          pca <- prcomp(t(values))
          scores <- data.frame(sample = rownames(pca$x), PC1 = pca$x[, 1], PC2 = pca$x[, 2])
          write_csv(scores, out("pca"))
          plot_to(row, folder, function() plot(scores$PC1, scores$PC2, xlab = "PC1", ylab = "PC2", main = row$Name))
        },
        Boxplot = , Heatmap = {
          values <- log2(pmax(if (is.null(d$normalized)) counts else d$normalized[, colnames(counts), drop = FALSE], 1))
          write_csv(data.frame(sample = colnames(values), median_log2 = apply(values, 2, median)), out("summary"))
          plot_to(row, folder, function() if (row$Module == "Boxplot") boxplot(values, main = row$Name)
                                          else image(values, main = row$Name))
        },
        log("Module ", row$Module, " is not known to this pipeline; skipped"))
    }
  }
  log("Study execution finished")
}

main <- function() {
  args <- parse_args(commandArgs(trailingOnly = TRUE))
  switch(args$step,
         rcc = step_rcc(args),
         annotate = step_annotate(args),
         configure = step_configure(args),
         finalize = step_finalize(args),
         stop("Unknown step: ", args$step))
}

tryCatch(main(), error = function(e) {
  message("Error: ", conditionMessage(e))
  quit(status = 1)
})
