/*
 * Event arguments that carry a list of database errors, stored as given.
 */
using System;
using System.Collections.Generic;

namespace IxriVex
{
  public class StatusEventArgs : EventArgs
  {
    public StatusEventArgs(List<DatabaseError> errors)
    {
      Errors = errors;
    }

    public List<DatabaseError> Errors { get; set; }
  }
}
