/*
 * Runs a caller's action inside a Revit sub-transaction, transaction or transaction group. Each
 * helper starts its scope, invokes the action, then commits or assimilates. If anything throws,
 * the scope is rolled back if still open and the exception is rethrown. A null action just starts
 * and commits an empty scope. The using declaration disposes each scope when the method exits.
 */
using System;
using Autodesk.Revit.DB;

namespace DalriVio.RevitUtils;

public static class TransactionManager
{
    /// <summary>
    /// Wraps a SubTransaction around an action.
    /// </summary>
    public static void CreateSubTransaction(Document document, Action action)
    {
        using var subTransaction = new SubTransaction(document);

        // Any exception is passed on after rollback, so callers know the action was undone.
        subTransaction.Start();
        try
        {
            action?.Invoke();
            subTransaction.Commit();
        }
        catch (Exception)
        {
            // RollBack is only called while the sub-transaction is still open, since the action or
            // a failed Commit may already have ended it.
            if (!subTransaction.HasEnded())
                subTransaction.RollBack();
            throw;
        }
    }

    public static void CreateTransaction(Document document, string transactionName, Action action)
    {
        using var transaction = new Transaction(document);

        transaction.Start(transactionName);
        try
        {
            action?.Invoke();
            transaction.Commit();
        }
        catch (Exception)
        {
            if (!transaction.HasEnded())
                transaction.RollBack();
            throw;
        }
    }

    /// <summary>
    /// Assimilate merges the transactions committed inside the action into a single undo entry
    /// named transactionName.
    /// </summary>
    public static void CreateGroupTransaction(Document document, string transactionName, Action action)
    {
        using var transactionGroup = new TransactionGroup(document);

        transactionGroup.Start(transactionName);
        try
        {
            action?.Invoke();
            transactionGroup.Assimilate();
        }
        catch (Exception)
        {
            if (!transactionGroup.HasEnded())
                transactionGroup.RollBack();
            throw;
        }
    }
}
