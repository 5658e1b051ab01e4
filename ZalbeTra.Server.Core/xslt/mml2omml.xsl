<?xml version="1.0" encoding="UTF-8"?>
<!-- Presentation MathML -> Office Math (OMML), for the equations of HTML exported to Word
     (Export/HtmlToWordHelper.cs loads it from <app>/xslt/mml2omml.xsl). Covers the common elements:
     tokens, rows, fractions, scripts, roots, fences, over/under (accents, limits, big operators),
     tables and boxes. Elements are matched by local name, with or without the MathML namespace. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:m="http://schemas.openxmlformats.org/officeDocument/2006/math">
  <xsl:output method="xml" omit-xml-declaration="yes" indent="no"/>
  <xsl:strip-space elements="*"/>

  <xsl:template match="/"><xsl:apply-templates select="*"/></xsl:template>

  <xsl:template match="*[local-name()='math']">
    <m:oMath><xsl:apply-templates select="*"/></m:oMath>
  </xsl:template>

  <!-- containers whose children simply follow one another -->
  <xsl:template match="*[local-name()='mrow' or local-name()='mstyle' or local-name()='mpadded' or local-name()='semantics'
                         or local-name()='mtd' or local-name()='merror' or local-name()='maction']">
    <xsl:apply-templates select="*"/>
  </xsl:template>
  <xsl:template match="*[local-name()='annotation' or local-name()='annotation-xml' or local-name()='mphantom' or local-name()='mspace']"/>

  <!-- an argument: the element's content inside m:e / m:num / ... -->
  <xsl:template name="arg">
    <xsl:param name="node"/>
    <xsl:apply-templates select="$node"/>
  </xsl:template>

  <!-- tokens -->
  <xsl:template match="*[local-name()='mi' or local-name()='mn' or local-name()='mo' or local-name()='mtext' or local-name()='ms']">
    <m:r>
      <xsl:if test="local-name()='mtext' or (local-name()='mi' and string-length(normalize-space(.)) &gt; 1) or @mathvariant='normal'">
        <m:rPr><m:sty m:val="p"/></m:rPr>
      </xsl:if>
      <m:t xml:space="preserve"><xsl:value-of select="."/></m:t>
    </m:r>
  </xsl:template>

  <xsl:template match="*[local-name()='mfrac']">
    <m:f>
      <xsl:if test="@linethickness='0' or @linethickness='0px'"><m:fPr><m:type m:val="noBar"/></m:fPr></xsl:if>
      <m:num><xsl:apply-templates select="*[1]"/></m:num>
      <m:den><xsl:apply-templates select="*[2]"/></m:den>
    </m:f>
  </xsl:template>

  <xsl:template match="*[local-name()='msup']">
    <m:sSup><m:e><xsl:apply-templates select="*[1]"/></m:e><m:sup><xsl:apply-templates select="*[2]"/></m:sup></m:sSup>
  </xsl:template>
  <xsl:template match="*[local-name()='msub']">
    <m:sSub><m:e><xsl:apply-templates select="*[1]"/></m:e><m:sub><xsl:apply-templates select="*[2]"/></m:sub></m:sSub>
  </xsl:template>
  <xsl:template match="*[local-name()='msubsup']">
    <m:sSubSup><m:e><xsl:apply-templates select="*[1]"/></m:e><m:sub><xsl:apply-templates select="*[2]"/></m:sub><m:sup><xsl:apply-templates select="*[3]"/></m:sup></m:sSubSup>
  </xsl:template>

  <xsl:template match="*[local-name()='msqrt']">
    <m:rad><m:radPr><m:degHide m:val="1"/></m:radPr><m:deg/><m:e><xsl:apply-templates select="*"/></m:e></m:rad>
  </xsl:template>
  <xsl:template match="*[local-name()='mroot']">
    <m:rad><m:deg><xsl:apply-templates select="*[2]"/></m:deg><m:e><xsl:apply-templates select="*[1]"/></m:e></m:rad>
  </xsl:template>

  <xsl:template match="*[local-name()='mfenced']">
    <m:d>
      <m:dPr>
        <m:begChr m:val="{concat(@open, substring('(', 1, 1 - number(boolean(@open))))}"/>
        <m:endChr m:val="{concat(@close, substring(')', 1, 1 - number(boolean(@close))))}"/>
      </m:dPr>
      <xsl:for-each select="*"><m:e><xsl:apply-templates select="."/></m:e></xsl:for-each>
    </m:d>
  </xsl:template>

  <!-- big operators with limits -->
  <xsl:template match="*[(local-name()='munderover' or local-name()='msubsup' or local-name()='munder' or local-name()='mover')
                         and *[1][local-name()='mo' and contains('∑∏∐∫∬∭∮⋃⋂', normalize-space(.))]]" priority="2">
    <m:nary>
      <m:naryPr>
        <m:chr m:val="{normalize-space(*[1])}"/>
        <xsl:if test="local-name()='munderover' or local-name()='munder' or local-name()='mover'"><m:limLoc m:val="undOvr"/></xsl:if>
        <xsl:if test="local-name()='mover'"><m:subHide m:val="1"/></xsl:if>
        <xsl:if test="local-name()='munder'"><m:supHide m:val="1"/></xsl:if>
      </m:naryPr>
      <m:sub><xsl:if test="local-name()!='mover'"><xsl:apply-templates select="*[2]"/></xsl:if></m:sub>
      <m:sup>
        <xsl:if test="local-name()='mover'"><xsl:apply-templates select="*[2]"/></xsl:if>
        <xsl:if test="local-name()='munderover' or local-name()='msubsup'"><xsl:apply-templates select="*[3]"/></xsl:if>
      </m:sup>
      <m:e/>
    </m:nary>
  </xsl:template>

  <xsl:template match="*[local-name()='mover']">
    <xsl:choose>
      <xsl:when test="*[2][local-name()='mo'] and string-length(normalize-space(*[2])) = 1">
        <m:acc><m:accPr><m:chr m:val="{normalize-space(*[2])}"/></m:accPr><m:e><xsl:apply-templates select="*[1]"/></m:e></m:acc>
      </xsl:when>
      <xsl:otherwise>
        <m:limUpp><m:e><xsl:apply-templates select="*[1]"/></m:e><m:lim><xsl:apply-templates select="*[2]"/></m:lim></m:limUpp>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
  <xsl:template match="*[local-name()='munder']">
    <m:limLow><m:e><xsl:apply-templates select="*[1]"/></m:e><m:lim><xsl:apply-templates select="*[2]"/></m:lim></m:limLow>
  </xsl:template>
  <xsl:template match="*[local-name()='munderover']">
    <m:limUpp>
      <m:e><m:limLow><m:e><xsl:apply-templates select="*[1]"/></m:e><m:lim><xsl:apply-templates select="*[2]"/></m:lim></m:limLow></m:e>
      <m:lim><xsl:apply-templates select="*[3]"/></m:lim>
    </m:limUpp>
  </xsl:template>

  <xsl:template match="*[local-name()='mtable']">
    <m:m>
      <xsl:for-each select="*[local-name()='mtr' or local-name()='mlabeledtr']">
        <m:mr><xsl:for-each select="*[local-name()='mtd']"><m:e><xsl:apply-templates select="."/></m:e></xsl:for-each></m:mr>
      </xsl:for-each>
    </m:m>
  </xsl:template>

  <xsl:template match="*[local-name()='menclose']">
    <m:borderBox><m:e><xsl:apply-templates select="*"/></m:e></m:borderBox>
  </xsl:template>

  <xsl:template match="*[local-name()='mmultiscripts']">
    <m:sSubSup><m:e><xsl:apply-templates select="*[1]"/></m:e><m:sub><xsl:apply-templates select="*[2]"/></m:sub><m:sup><xsl:apply-templates select="*[3]"/></m:sup></m:sSubSup>
  </xsl:template>

  <!-- anything else: its children -->
  <xsl:template match="*"><xsl:apply-templates select="*"/></xsl:template>
</xsl:stylesheet>
