Attribute VB_Name = "Module1"
Option Explicit

Public Declare Sub Sleep Lib "kernel32" (ByVal dwMilliseconds As Long)
Public gCounter As Long

Public Sub Main()
    gCounter = 0
    Form1.Show
End Sub

Public Function Twice(ByVal n As Long) As Long
    Twice = n * 2
End Function
