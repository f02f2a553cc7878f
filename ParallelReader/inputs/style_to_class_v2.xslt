<?xml version="1.0" encoding="utf-8"?>
<!-- Turns a flat XML document into an HTML fragment: paragraphs (upper-case names) become p, tables
     table, tr and td, any other element a span; the element's name becomes the class. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="no" />
  <xsl:strip-space elements="*" />

  <xsl:template match="body">
    <div><xsl:apply-templates select="@*|node()" /></div>
  </xsl:template>

  <xsl:template match="table">
    <table><xsl:apply-templates select="@*|node()" /></table>
  </xsl:template>

  <xsl:template match="row">
    <tr><xsl:apply-templates select="@*|node()" /></tr>
  </xsl:template>

  <xsl:template match="cell">
    <td><xsl:apply-templates select="@*|node()" /></td>
  </xsl:template>

  <xsl:template match="*[contains('ABCDEFGHIJKLMNOPQRSTUVWXYZ', substring(name(), 1, 1))]">
    <p class="{name()}"><xsl:apply-templates select="@*|node()" /></p>
  </xsl:template>

  <xsl:template match="*">
    <span class="{name()}"><xsl:apply-templates select="@*|node()" /></span>
  </xsl:template>

  <xsl:template match="@change">
    <xsl:attribute name="data-change"><xsl:value-of select="." /></xsl:attribute>
  </xsl:template>

  <!-- the other version's text -->
  <xsl:template match="@other">
    <xsl:attribute name="title"><xsl:value-of select="." /></xsl:attribute>
  </xsl:template>

  <xsl:template match="@*" />
</xsl:stylesheet>
