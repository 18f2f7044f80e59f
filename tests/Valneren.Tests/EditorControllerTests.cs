/*
 * Tests of the editing engine (EditorController, linked from Valneren.Editor without WPF): typing, Enter,
 * Backspace, character formatting of a selection, undo and redo steps, and moving between table
 * cells with Tab and Shift+Tab.
 */
using Valneren.Editor.Editing;
using Valneren.Editor.Model;
using Xunit;

namespace Valneren.Tests;

public class EditorControllerTests
{
    /// <summary>
    /// Sends each character as its own InsertText call, as keystrokes would. The undo test relies
    /// on consecutive calls like these merging into one undo step.
    /// </summary>
    private static void Type(EditorController editor, string text)
    {
        foreach (var character in text) editor.InsertText(character.ToString());
    }

    /// <summary>
    /// Lists the text of every paragraph in document order, including the paragraphs inside table
    /// cells, as the table test shows.
    /// </summary>
    private static string[] Texts(EditorController editor) =>
        editor.Document.EnumerateParagraphs().Select(paragraph => paragraph.Text).ToArray();

    [Fact]
    public void Enter_at_the_end_of_a_bold_line_keeps_bold()
    {
        var bold = CharFormat.Default with { Bold = true, SizePt = 14 };
        var document = new DocumentModel();
        var title = new Paragraph();
        title.Append("Заявление", bold);
        document.Blocks.Add(title);
        var editor = new EditorController(document);

        // Places the caret after the last character of the bold title, so the split leaves the
        // title whole and opens an empty paragraph.
        editor.MoveTo(new DocumentPosition(0, title.Length));
        editor.SplitParagraph();
        // The new paragraph is empty and has no run to take a format from, so the caret format
        // must carry over from the end of the title.
        Assert.Equal(bold, editor.CurrentCharFormat);
        Type(editor, "Текст");

        Assert.Equal(["Заявление", "Текст"], Texts(editor));
        // The typed text lands in a single run with the carried format, not in several runs.
        Assert.Equal(bold, Assert.Single(editor.Outline[1].Runs).Format);
    }

    [Fact]
    public void Selection_format_applies_to_its_range_and_typing_takes_the_format_it_lands_in()
    {
        var editor = new EditorController(new DocumentModel());
        Type(editor, "abcd");
        editor.MoveTo(new DocumentPosition(0, 1));
        // extend keeps the anchor at offset 1, so the selection is "bc", offsets 1 to 3.
        editor.MoveTo(new DocumentPosition(0, 3), extend: true);
        editor.ApplyCharFormat(format => format with { Bold = true });

        // Moving without extend collapses the selection. Offset 3 is the end of the bold run, so x
        // joins that run.
        editor.MoveTo(new DocumentPosition(0, 3));
        Type(editor, "x");
        // After x the text is "abcxd", so offset 5 is after the plain d, and y joins that plain
        // run.
        editor.MoveTo(new DocumentPosition(0, 5));
        Type(editor, "y");

        var runs = editor.Outline[0].Runs;
        Assert.Equal(["a", "bcx", "dy"], runs.Select(run => run.Text));
        Assert.Equal([false, true, false], runs.Select(run => run.Format.Bold));
    }

    [Fact]
    public void Each_undo_takes_back_one_step_and_redo_puts_it_back()
    {
        var editor = new EditorController(new DocumentModel());
        Type(editor, "abc");
        editor.DeleteBackward();
        Type(editor, "d");
        editor.SplitParagraph();
        Type(editor, "e");
        Assert.Equal(["abd", "e"], Texts(editor));

        // Each row is the text after one more undo. Typing e, the split, typing d, the Backspace
        // and the three typed letters abc each come back as one step, so consecutive typed
        // characters form a single step.
        string[][] steps = [["abd", ""], ["abd"], ["ab"], ["abc"], [""]];
        foreach (var expected in steps)
        {
            editor.Undo();
            Assert.Equal(expected, Texts(editor));
        }
        Assert.False(editor.CanUndo);

        editor.Redo();
        editor.Redo();
        Assert.Equal(["ab"], Texts(editor));
        // Two redos replay the typing of abc and the Backspace, leaving the caret where the
        // Backspace left it, after "ab".
        Assert.Equal(new DocumentPosition(0, 2), editor.Caret);
    }

    [Fact]
    public void Tab_and_shift_tab_move_between_cells_and_out_of_the_table()
    {
        var document = new DocumentModel();
        foreach (var text in new[] { "первый", "второй", "перед таблицей" })
        {
            var paragraph = new Paragraph();
            paragraph.Append(text, CharFormat.Default);
            document.Blocks.Add(paragraph);
        }
        var editor = new EditorController(document);
        // With no table in the document there is no cell to move to.
        Assert.False(editor.MoveToCell(backward: false));

        editor.MoveTo(new DocumentPosition(2, 3));
        // The caret sits inside "перед таблицей", yet that paragraph stays whole and the table
        // goes in after it as block 3. The second call, made with the caret now in the table's
        // first cell, returns false.
        Assert.True(editor.InsertTwoColumns());
        Assert.False(editor.InsertTwoColumns());
        Type(editor, "A");
        editor.SplitParagraph();
        Type(editor, "A2");
        // Tab from the first cell moves to the second cell.
        Assert.True(editor.MoveToCell(backward: false));
        Type(editor, "B");
        // From the last cell, Tab leaves the table and puts the caret in the paragraph after it,
        // which receives "после".
        Assert.True(editor.MoveToCell(backward: false));
        Type(editor, "после");

        var table = Assert.IsType<Table>(document.Blocks[3]);
        // The two columns have equal width: the second right edge, 9638, is twice the first, 4819.
        Assert.Equal([4819, 9638], table.Rows[0].Cells.Select(cell => cell.Format.RightEdgeTwips));
        Assert.Equal(["первый", "второй", "перед таблицей", "A", "A2", "B", "после"], Texts(editor));

        // Paragraph 5 is "B" in the second cell. Shift+Tab goes to the start of the first cell,
        // and from there to the start of the paragraph before the table.
        editor.MoveTo(new DocumentPosition(5, 0));
        Assert.True(editor.MoveToCell(backward: true));
        Assert.Equal(new DocumentPosition(3, 0), editor.Caret);
        Assert.True(editor.MoveToCell(backward: true));
        Assert.Equal(new DocumentPosition(2, 0), editor.Caret);

        // Undo takes back typed text, not cell moves. The first undo removes "после" but keeps the
        // empty paragraph after the table; the second removes "B".
        editor.Undo();
        Assert.Equal(["первый", "второй", "перед таблицей", "A", "A2", "B", ""], Texts(editor));
        editor.Undo();
        Assert.Equal(["первый", "второй", "перед таблицей", "A", "A2", "", ""], Texts(editor));
    }
}
