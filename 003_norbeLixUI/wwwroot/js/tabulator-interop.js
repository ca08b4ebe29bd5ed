// Tabulator tables for the editor components. Every function takes the table element's id and
// returns { Success, Message } plus what it reads (Data, Column), the shapes the components parse.
// Cells are not edited in place: values change by pasting into a selected range, by clearing a
// selected range (Delete or Backspace) and through the list editor of "list" columns.

const tables = new Map();
// Each table's latest build; one table's builds run one after another.
const builds = new Map();

function ok(extra) {
    return Object.assign({ Success: true }, extra);
}

function fail(message) {
    return { Success: false, Message: message };
}

// The table once the builds asked for before this call are done and its selection restored.
async function tableOf(elementId) {
    await builds.get(elementId);
    return tables.get(elementId)?.table;
}

// A column's cells take pasted and cleared values when the component marks it selectable
// (sample annotation) or click-selectable (RCC annotation).
function isWritable(table, column) {
    return tables.get(table.element.id)?.writable.has(column.getField()) === true;
}

function toColumn(definition) {
    const isList = definition.editor === "list";
    return {
        title: definition.title,
        field: definition.field,
        headerSort: false,
        headerTooltip: definition.tooltip || false,
        tooltip: definition.placeholder || definition.tooltip || false,
        editable: isList,
        editor: isList ? "list" : false,
        editorParams: isList ? { values: definition.editorParams?.values || ["TRUE", "FALSE"] } : undefined,
        cssClass: isList ? "dropdown-cell" : undefined
    };
}

// The newest range that covers cells; Tabulator keeps an empty one from its first focus.
function selectedRange(table) {
    return table.getRanges()
        .filter(range => Number.isInteger(range.getTopEdge()) && Number.isInteger(range.getLeftEdge()))
        .at(-1) ?? null;
}

// The components rebuild the table whenever their data changes, so the selection is carried over.
// A build starts once the one before it is done, so each replaces the table that is current then.
export function initializeTabulator(elementId, options) {
    const build = (builds.get(elementId) ?? Promise.resolve()).then(() => buildTabulator(elementId, options));
    builds.set(elementId, build);
    return build;
}

async function buildTabulator(elementId, options) {
    try {
        const existing = tables.get(elementId);
        let selection = null;
        if (existing) {
            const range = selectedRange(existing.table);
            if (range) {
                selection = [range.getTopEdge(), range.getLeftEdge(), range.getBottomEdge(), range.getRightEdge()];
            }
            existing.table.destroy();
        }
        const element = document.getElementById(elementId);
        if (!element) {
            return fail(`No element with id ${elementId}`);
        }
        const clearCells = options.selectableRangeClearCells === true;
        const table = new Tabulator(element, {
            data: options.data,
            columns: options.columns.map(toColumn),
            layout: options.layout || "fitColumns",
            height: options.height || "100%",
            placeholder: options.placeholder,
            movableColumns: false,
            selectableRows: false,
            selectableRange: true,
            selectableRangeColumns: options.selectableRangeColumns === true,
            selectableRangeRows: options.selectableRangeRows === true,
            selectableRangeClearCells: false,
            clipboard: "copy",
            clipboardCopyRowRange: "range",
            clipboardCopyConfig: options.clipboardCopyConfig,
            clipboardCopyStyled: false,
            editTriggerEvent: "click",
            columnDefaults: { headerSort: false, resizable: true }
        });
        const writable = new Set(options.columns
            .filter(column => column.clickSelects === true || column.selectable === true)
            .map(column => column.field));
        const built = new Promise(resolve => table.on("tableBuilt", resolve));
        const ready = built.then(async () => {
            if (selection) {
                restoreSelection(table, selection);
                // A range takes its bounds on the next tick.
                await new Promise(resolve => setTimeout(resolve));
            }
        });
        tables.set(elementId, { table, writable });

        element.addEventListener("keydown", event => {
            if ((event.key === "Delete" || event.key === "Backspace") && clearCells) {
                event.preventDefault();
                clearSelectedCells(table);
            }
        });

        await ready;
        return ok();
    } catch (error) {
        return fail(error.message);
    }
}

function restoreSelection(table, [top, left, bottom, right]) {
    const rows = table.getRows();
    const columnCount = table.getColumns().length;
    if (top < 0 || left < 0 || bottom >= rows.length || right >= columnCount) {
        return;
    }
    table.getRanges().forEach(range => range.remove());
    table.addRange(rows[top].getCells()[left], rows[bottom].getCells()[right]);
}

function clearSelectedCells(table) {
    for (const range of table.getRanges()) {
        for (const row of range.getStructuredCells()) {
            for (const cell of row) {
                if (isWritable(table, cell.getColumn())) {
                    cell.setValue("");
                }
            }
        }
    }
}

export async function getTabulatorData(elementId) {
    const table = await tableOf(elementId);
    return table ? ok({ Data: table.getData() }) : fail("Table not initialized");
}

export async function selectAllTabulatorData(elementId) {
    const table = await tableOf(elementId);
    if (!table) {
        return fail("Table not initialized");
    }
    const rows = table.getRows();
    const columns = table.getColumns();
    if (rows.length === 0 || columns.length === 0) {
        return fail("No data to select");
    }
    table.getRanges().forEach(range => range.remove());
    table.addRange(rows[0].getCells()[0], rows[rows.length - 1].getCells()[columns.length - 1]);
    return ok();
}

export async function clearTabulatorSelection(elementId) {
    const table = await tableOf(elementId);
    if (!table) {
        return fail("Table not initialized");
    }
    table.getRanges().forEach(range => range.remove());
    return ok();
}

// The selected cells as tab-separated lines, one per row.
export async function copyTabulatorSelection(elementId) {
    const table = await tableOf(elementId);
    if (!table) {
        return fail("Table not initialized");
    }
    const range = selectedRange(table);
    if (!range || range.getCells().length === 0) {
        return fail("Select cells to copy");
    }
    const text = range.getStructuredCells()
        .map(row => row.map(cell => cell.getValue() ?? "").join("\t"))
        .join("\n");
    return ok({ Data: text });
}

// Pastes tab-separated lines from the selection's top-left cell on; a single value fills the whole
// selection. Cells of read-only columns and past the table's edge are left as they are.
export async function pasteTabulatorData(elementId, clipboardData) {
    const table = await tableOf(elementId);
    if (!table) {
        return fail("Table not initialized");
    }
    const range = selectedRange(table);
    if (!range) {
        return fail("Select the cells to paste into");
    }
    const values = clipboardData.replace(/\r?\n$/, "").split(/\r?\n/).map(line => line.split("\t"));
    const rows = table.getRows();
    const columns = table.getColumns();
    const top = range.getTopEdge();
    const left = range.getLeftEdge();
    const single = values.length === 1 && values[0].length === 1;
    const height = single ? range.getBottomEdge() - top + 1 : values.length;
    let written = 0;
    for (let r = 0; r < height && top + r < rows.length; r++) {
        const line = single ? null : values[r];
        const width = single ? range.getRightEdge() - left + 1 : line.length;
        for (let c = 0; c < width && left + c < columns.length; c++) {
            const column = columns[left + c];
            if (isWritable(table, column)) {
                rows[top + r].getCell(column).setValue(single ? values[0][0] : line[c]);
                written++;
            }
        }
    }
    return written > 0 ? ok() : fail("The selected cells cannot be changed");
}

// The first column of the selection.
export async function getSelectedColumn(elementId) {
    const table = await tableOf(elementId);
    if (!table) {
        return fail("Table not initialized");
    }
    const range = selectedRange(table);
    const column = range?.getColumns()[0];
    if (!column) {
        return fail("No column selected");
    }
    return ok({ Column: { Field: column.getField(), Title: column.getDefinition().title, Editable: isWritable(table, column) } });
}
