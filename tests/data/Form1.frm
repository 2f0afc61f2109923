VERSION 5.00
Object = "{831FDD16-0C5C-11D2-A9FC-0000F8754DA1}#2.0#0"; "MSCOMCTL.OCX"
Begin VB.Form Form1 
   BackColor       =   &H8000000F&
   Caption         =   "Démo 'stand-in'"
   ClientHeight    =   3195
   ClientLeft      =   60
   ClientTop       =   345
   ClientWidth     =   4680
   LinkTopic       =   "Form1"
   Picture         =   "Form1.frx":0000
   ScaleHeight     =   3195
   ScaleWidth      =   4680
   StartUpPosition =   3  'Windows Default
   Begin VB.Timer tmrTick 
      Interval        =   1000
      Left            =   4080
      Top             =   120
   End
   Begin VB.Frame fraOptions 
      Caption         =   "Options"
      Height          =   1215
      Left            =   240
      TabIndex        =   1
      Top             =   1200
      Width           =   2415
      Begin VB.CommandButton cmdGo 
         Caption         =   "&Go"
         BeginProperty Font 
            Name            =   "MS Sans Serif"
            Size            =   8.25
            Charset         =   0
            Weight          =   700
            Underline       =   0   'False
            Italic          =   -1  'True
            Strikethrough   =   0   'False
         EndProperty
         Height          =   375
         Left            =   120
         TabIndex        =   2
         Top             =   360
         Width           =   1215
      End
   End
   Begin VB.TextBox txtNotes 
      ForeColor       =   &H000000FF&
      Height          =   495
      Left            =   240
      MultiLine       =   -1  'True
      TabIndex        =   0
      Text            =   "Form1.frx":0066
      Top             =   240
      Width           =   2415
   End
   Begin VB.ListBox lstColors 
      Height          =   645
      Left            =   2880
      List            =   "Form1.frx":007E
      TabIndex        =   3
      Top             =   240
      Width           =   1455
   End
   Begin VB.Line linSep 
      X1              =   240
      X2              =   4440
      Y1              =   1080
      Y2              =   1080
   End
   Begin VB.Menu mnuFile 
      Caption         =   "&Fichier"
      Begin VB.Menu mnuQuit 
         Caption         =   "&Quitter"
      End
   End
End
Attribute VB_Name = "Form1"
Attribute VB_GlobalNameSpace = False
Attribute VB_Creatable = False
Attribute VB_PredeclaredId = True
Attribute VB_Exposed = False
Option Explicit

Private Declare Function GetTickCount Lib "kernel32" () As Long
Private Declare Function MessageBox Lib "user32" Alias "MessageBoxA" (ByVal hWnd As Long, _
    ByVal lpText As String, ByVal lpCaption As String, ByVal wType As Long) As Long

Private mCount As Long
Public Title As String
Private Const MAX_TICKS = 10

Private Sub Form_Load()
    ' Premier affichage
    mCount = 0
    Title = "Démo"
    tmrTick.Enabled = True
End Sub

Private Sub cmdGo_Click()
    Dim started As Long
    started = GetTickCount()
    If mCount < MAX_TICKS Then
        mCount = Bump(mCount, 1)
    Else
        MessageBox Me.hWnd, "Fini", Title, 0
    End If
    txtNotes.Text = "Clics : " & CStr(mCount)
End Sub

Private Sub tmrTick_Timer()
    Static ticks As Integer
    ticks = ticks + 1
    If ticks > MAX_TICKS Then tmrTick.Enabled = False
End Sub

Private Sub mnuQuit_Click()
    Unload Me
End Sub

Private Function Bump(ByVal value As Long, Optional ByVal stepBy As Long = 1) As Long
    Dim i As Long
    For i = 1 To stepBy
        value = value + 1
    Next i
    Bump = value
End Function
