namespace TelsaVik.Context;

public enum ContextDocumentFormat { Xlsx, Csv, Pdf, Docx, Txt }

/// <summary>Why the planner could not fit the conversation instructions into the prompt budget.</summary>
public enum ContextBudgetError { InstructionsTooLong, NoRoom, InstructionsDoNotFit }

public enum ContextImportError
{
    Unsupported, TooLarge, TooManySegments, TooManyDocuments, Empty, Unreadable, Malformed,
    UnsafeContent, ArchiveTooLarge, OfficeProtectedOrLegacy
}

/// <summary>Locked means no account's store is open; Unreadable means the stored data could not be decrypted or parsed.</summary>
public enum ContextStorageState { Locked, Ready, Unreadable }
